// A plain stand-in of the host's utility classes that the processors in src call; see README.
using System;
using System.IO;
using System.Web;
using System.Xml;

namespace Sitecore
{
    /// <summary>Converts setting values.</summary>
    public static class MainUtil
    {
        /// <summary>Reads "1"/"true" and "0"/"false", else the default.</summary>
        public static bool GetBool(string value, bool defaultValue)
        {
            return value == "1" || value == "true" || (value != "0" && value != "false" && defaultValue);
        }
    }
}

namespace Sitecore.Data
{
    /// <summary>A short form of a Guid.</summary>
    public class ShortID
    {
        private readonly Guid guid;

        /// <summary>Creates a short id of the guid.</summary>
        public ShortID(Guid guid)
        {
            this.guid = guid;
        }

        /// <summary>Returns the guid's hex digits.</summary>
        public override string ToString()
        {
            return guid.ToString("N").ToUpperInvariant();
        }
    }
}

namespace Sitecore.Diagnostics
{
    /// <summary>Argument checks.</summary>
    public static class Assert
    {
        /// <summary>Throws when the argument is null.</summary>
        public static void ArgumentNotNull(object argument, string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }
    }
}

namespace Sitecore.Extensions.StringExtensions
{
    /// <summary>Substring helpers.</summary>
    public static class StringExtensions
    {
        /// <summary>Returns the first length characters.</summary>
        public static string Left(this string value, int length)
        {
            return value.Substring(0, length);
        }

        /// <summary>Returns the characters from start to the end.</summary>
        public static string Mid(this string value, int start)
        {
            return value.Substring(start);
        }
    }
}

namespace Sitecore.IO
{
    /// <summary>File access relative to the site root, which is the current directory.</summary>
    public static class FileUtil
    {
        /// <summary>Maps a virtual path onto the site root; a path under it stays.</summary>
        public static string MapPath(string path)
        {
            string root = Directory.GetCurrentDirectory();
            if (path.StartsWith(root, StringComparison.Ordinal))
            {
                return path;
            }

            if (path.Contains(":"))
            {
                throw new HttpException("Not a virtual path: " + path);
            }

            return Path.Combine(root, path.TrimStart('/'));
        }

        /// <summary>Tells whether the file exists.</summary>
        public static bool FileExists(string path)
        {
            return File.Exists(MapPath(path));
        }

        /// <summary>Reads the text of the file.</summary>
        public static string ReadFromFile(string path)
        {
            return File.ReadAllText(MapPath(path));
        }

        /// <summary>Writes the text to the file, creating its folder.</summary>
        public static void WriteToFile(string path, string text)
        {
            string physicalPath = MapPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(physicalPath));
            File.WriteAllText(physicalPath, text);
        }
    }

    /// <summary>The site's temp folder.</summary>
    public static class TempFolder
    {
        /// <summary>The virtual path of the temp folder.</summary>
        public const string Folder = "/temp";
    }
}

namespace Sitecore.Text
{
    /// <summary>A url with its query parameters.</summary>
    public class UrlString
    {
        private readonly string query;

        /// <summary>Creates a url string.</summary>
        public UrlString(string url)
        {
            int index = url.IndexOf('?');
            query = index < 0 ? string.Empty : url.Substring(index + 1);
        }

        /// <summary>Gets the raw value of a query parameter, null when absent.</summary>
        public string this[string key]
        {
            get
            {
                foreach (string pair in query.Split('&'))
                {
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    if (parts[0] == key)
                    {
                        return parts.Length > 1 ? parts[1] : string.Empty;
                    }
                }

                return null;
            }
        }
    }
}

namespace Sitecore.Xml
{
    /// <summary>Xml helpers.</summary>
    public static class XmlUtil
    {
        /// <summary>Gets the attribute's value, null when absent.</summary>
        public static string GetAttribute(string name, XmlNode node)
        {
            return node.Attributes?[name]?.Value;
        }
    }
}
