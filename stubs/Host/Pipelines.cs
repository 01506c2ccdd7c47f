// A plain stand-in of the host's script pipeline that the processors in src plug into; see README.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Sitecore.IO;

namespace Sitecore.Pipelines
{
    /// <summary>Arguments passed along a pipeline.</summary>
    public class PipelineArgs
    {
        /// <summary>Gets whether a processor stopped the pipeline.</summary>
        public bool Aborted { get; private set; }

        /// <summary>Stops the pipeline after the current processor.</summary>
        public void AbortPipeline()
        {
            Aborted = true;
        }
    }
}

namespace Sitecore.Resources.Pipelines.ResolveScript
{
    /// <summary>The request for a script and the answer to it.</summary>
    public class ResolveScriptArgs : Sitecore.Pipelines.PipelineArgs
    {
        /// <summary>Creates the args for the requested name: path and raw query.</summary>
        public ResolveScriptArgs(string fileName)
        {
            FileName = fileName;
            ETag = new ETag();
        }

        /// <summary>Gets the requested name.</summary>
        public string FileName { get; private set; }

        /// <summary>Gets the tag of the answer.</summary>
        public ETag ETag { get; private set; }

        /// <summary>Gets or sets whether the request says no-cache.</summary>
        public bool NoCache { get; set; }

        /// <summary>Gets or sets the request's If-Modified-Since, in UTC.</summary>
        public DateTime? IfModifiedSince { get; set; }

        /// <summary>Gets or sets the request's If-None-Match, without quotes.</summary>
        public string IfNoneMatch { get; set; }

        /// <summary>Gets the content: a string or a stream, null when unset.</summary>
        public object Content { get; private set; }

        /// <summary>Gets the last-modified time of the content.</summary>
        public DateTime LastModified { get; private set; }

        /// <summary>Gets whether the answer is "not modified".</summary>
        public bool NotModified { get; private set; }

        /// <summary>Sets the content: a string or a stream.</summary>
        public void SetContent(object content, DateTime lastModified)
        {
            Content = content;
            LastModified = lastModified;
        }

        /// <summary>Answers "not modified".</summary>
        public void SetNotModified()
        {
            NotModified = true;
        }

        /// <summary>False when If-Modified-Since is at or after lastModified, in seconds.</summary>
        public bool IsContentModified(DateTime lastModified)
        {
            return IfModifiedSince == null || IfModifiedSince.Value < lastModified.AddTicks(-(lastModified.Ticks % TimeSpan.TicksPerSecond));
        }

        /// <summary>False only when If-None-Match equals the tag.</summary>
        public bool IsETagModified(ETag etag)
        {
            return IfNoneMatch != etag.ToString();
        }
    }

    /// <summary>A tag of the values and files of an answer.</summary>
    public class ETag
    {
        private string value;

        /// <summary>Adds a value; the first value added is the tag as it is.</summary>
        public void Add(string value)
        {
            this.value = this.value == null ? value : Hash(this.value + value);
        }

        /// <summary>Adds a hash of the mapped file's path and last-write time.</summary>
        public void AddFile(string fileName)
        {
            string path = FileUtil.MapPath(fileName);
            Add(Hash(path + File.GetLastWriteTimeUtc(path).Ticks));
        }

        /// <summary>Returns the tag.</summary>
        public override string ToString()
        {
            return value ?? string.Empty;
        }

        private static string Hash(string text)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
            return BitConverter.ToString(hash).Replace("-", string.Empty);
        }
    }

    /// <summary>A processor of the script pipeline.</summary>
    public abstract class ResolveScriptProcessor
    {
        /// <summary>Processes the request.</summary>
        public abstract void Process(ResolveScriptArgs args);
    }

    /// <summary>The host's bundle processor.</summary>
    public abstract class Bundle : ResolveScriptProcessor
    {
    }

    /// <summary>The host's processor for single control scripts.</summary>
    public abstract class Controls : ResolveScriptProcessor
    {
        /// <summary>Hands the requested name, without its query, to LoadFile.</summary>
        public override void Process(ResolveScriptArgs args)
        {
            int query = args.FileName.IndexOf('?');
            LoadFile(args, query < 0 ? args.FileName : args.FileName.Substring(0, query));
        }

        /// <summary>Loads the file.</summary>
        protected abstract void LoadFile(ResolveScriptArgs args, string fileName);
    }

    /// <summary>The host's client-side helpers.</summary>
    public static class ClientHost
    {
        /// <summary>Script helpers.</summary>
        public static class Scripts
        {
            private static readonly Regex AnonymousDefine = new Regex(@"define\(\s*(?=[^""'\s])");

            /// <summary>Returns the file's text, "" when missing, and adds the file to the tag.</summary>
            public static string ReadResolvedScriptFile(string fileName, ETag etag)
            {
                if (!FileUtil.FileExists(fileName))
                {
                    return string.Empty;
                }

                etag.AddFile(fileName);
                return FileUtil.ReadFromFile(fileName);
            }

            /// <summary>Names the first anonymous define.</summary>
            public static string InjectRequireName(string content, string name)
            {
                return AnonymousDefine.Replace(content, match => "define(\"" + name + "\", ", 1);
            }

            /// <summary>Appends a define of the name on a line of its own.</summary>
            public static string InjectDefine(string content, string name)
            {
                return content + "\ndefine(\"" + name + "\", function () {});\n";
            }
        }
    }
}
