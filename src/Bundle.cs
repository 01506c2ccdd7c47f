/*
 * Serves requests whose script path starts with "bundles/bundle.js" by joining several script
 * files, listed in the "f" query value, into one response. Each entry is mapped to a full physical
 * path and kept only if it lies under an allowed folder with an allowed extension, and a second
 * entry with the same path is dropped. Allowed folders come from AddAllowedFile and sit in one
 * static list shared by every instance. When "c" is true, the joined text and its ETag are stored
 * in the temp folder and reused by GetCachedFile on later requests for the same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sitecore.Diagnostics;
using Sitecore.Resources.Pipelines.ResolveScript;
using Sitecore.Text;
using System.Xml;
using Sitecore.IO;
using Sitecore.Extensions.StringExtensions;
using Sitecore.Data;
using Sitecore.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Web;


namespace Sitecore.Support.Resources.Pipelines.ResolveScript
{
    /// <summary>
    /// Used to bundle scripts
    /// </summary>
    public class Bundle : Sitecore.Resources.Pipelines.ResolveScript.Bundle
    {
        /// <summary>
        /// Holds information about allowed folders and extensions
        /// </summary>
        protected class AllowedFile
        {
            /// <summary>
            /// Gets the folder
            /// </summary>
            public string Folder { get; private set; }
            /// <summary>
            /// Gets the extensions
            /// </summary>
            public List<string> Extensions { get; private set; }

            /// <summary>
            /// Creates a new instance of allowed file
            /// </summary>
            /// <param name="folder">The folder that contains the script files that are allowed on the bundle.aspx</param>
            /// <param name="extensions">The extensions as a comma separated string without space. Example "js,userfile"</param>
            public AllowedFile(string folder, string extensions)
            {
                Assert.ArgumentNotNull(folder, "folder");

                // The trailing separator makes the prefix test in Process match whole folder
                // names, so a folder "scripts" does not also allow "scripts2".
                Folder = FileUtil.MapPath(folder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
                Extensions = new List<string>();

                if (string.IsNullOrEmpty(extensions))
                {
                    return;
                }

                var extensionList = extensions.Split(',');
                foreach (string extension in extensionList)
                {
                    // Example: "js, userfile" gives ".js" and ".userfile". Process lowercases the
                    // requested path, so lowercase extensions match regardless of how the client
                    // cased it.
                    Extensions.Add('.' + extension.Trim().ToLowerInvariant());
                }
            }
        }

        /// <summary>
        /// Static, so entries added through any instance apply to every request for the life of the
        /// process.
        /// </summary>
        private static readonly List<AllowedFile> AllowedFiles = new List<AllowedFile>();

        /// <summary>
        /// Adds allowed file to the list
        /// </summary>
        /// <param name="configNode">information about the allowed folder and extensions node</param>
        public void AddAllowedFile(XmlNode configNode)
        {
            Assert.ArgumentNotNull(configNode, "configNode");

            string folder = XmlUtil.GetAttribute("folder", configNode);
            string extensions = XmlUtil.GetAttribute("extensions", configNode);

            AllowedFiles.Add(new AllowedFile(folder, extensions));
        }

        /// <summary>
        /// Determines whether to resolve the specified script.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public override void Process(ResolveScriptArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            // Other script requests fall through to the processors after this one.
            if (!args.FileName.StartsWith("bundles/bundle.js", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            // The pipeline is aborted before any checks, so a bundle request is answered here even
            // when no file passes and the content is empty.
            args.AbortPipeline();

            var urlString = new UrlString(args.FileName);
            // A missing "f" becomes an empty string, which yields no files and an empty bundle.
            string files = HttpUtility.UrlDecode(urlString["f"]) ?? string.Empty;
            bool injectRequireName = MainUtil.GetBool(urlString["n"], false);
            bool injectDefine = MainUtil.GetBool(urlString["d"], false);
            bool cache = MainUtil.GetBool(urlString["c"], false);
            // The name is derived from the whole request path, query included, so each distinct
            // set of files and flags gets its own cache file.
            string cacheFileName = GetCacheFileName(args.FileName);

            if (cache)
            {
                // A true result means the request was already answered from the cache file or as
                // not modified.
                if (GetCachedFile(args, cacheFileName))
                {
                    return;
                }
            }
            lock (AllowedFiles)
            {
                if (AllowedFiles.Count == 0)
                {
                    // Without configured folders, only ".js" files under the site root are
                    // allowed.
                    AllowedFiles.Add(new AllowedFile("/", "js"));
                }
            }

            List<string> addedFiles = new List<string>();
            List<string> requestedFiles = new List<string>();
            foreach (string file in files.Split(','))
            {
                string fileName = file.Trim();

                if (string.IsNullOrEmpty(fileName))
                {
                    continue;
                }

                string physicalFileName;
                // Only the path that WriteScript reads is checked: the part after the pipe of "module|path".
                int pipeIndex = fileName.IndexOf('|');
                try
                {
                    // With "mod|/scripts/a.js" only "/scripts/a.js" is mapped; a pipe at index 0
                    // is not treated as a separator.
                    physicalFileName = FileUtil.MapPath((pipeIndex > 0 ? fileName.Mid(pipeIndex + 1) : fileName).ToLowerInvariant());
                    // Resolving ".." segments here means the folder test below sees where the file
                    // really lies. Example: "/scripts/../web.config" becomes a path under the site
                    // root ending in ".config", which fails the default ".js" rule.
                    physicalFileName = Path.GetFullPath(physicalFileName);
                }
                catch (Exception e) when (e is HttpException || e is ArgumentException || e is NotSupportedException)
                {
                    //Ignore invalid paths
                    continue;
                }

                // An entry is kept when some allowed folder contains the path and either lists no
                // extensions or lists the path's ending, and the physical path was not added
                // before.
                if (AllowedFiles.FindAll(af=>physicalFileName.StartsWith(af.Folder, StringComparison.InvariantCultureIgnoreCase)).Any(af => ((af.Extensions.Count == 0 || af.Extensions.Exists(physicalFileName.EndsWith)) && physicalFileName.StartsWith(af.Folder, StringComparison.InvariantCultureIgnoreCase))) && !addedFiles.Contains(physicalFileName))
                {
                    addedFiles.Add(physicalFileName);
                    // The original entry, module prefix included, is kept because WriteScript
                    // needs the module name.
                    requestedFiles.Add(fileName);
                }
            }

            var output = new StringBuilder();
            // Scripts are appended in the order they were requested.
            foreach (string file in requestedFiles)
            {
                WriteScript(output, args.ETag, file, injectRequireName, injectDefine);
            }

            string content = output.ToString();
            // Stays at MinValue when caching is off.
            DateTime lastModified = DateTime.MinValue;

            if (cache)
            {
                FileUtil.WriteToFile(cacheFileName, content);
                // The ETag is stored after every script was read with it, so a cache hit can
                // restore it without reading the scripts again.
                FileUtil.WriteToFile(cacheFileName + ".etag", args.ETag.ToString());

                var fileInfo = new FileInfo(FileUtil.MapPath(cacheFileName));
                // The cache file's write time becomes the bundle's last-modified time.
                lastModified = fileInfo.LastWriteTimeUtc;
            }

            args.SetContent(content, lastModified);
        }

        private bool GetCachedFile(ResolveScriptArgs args, string cacheFileName)
        {
            // A no-cache request always rebuilds the bundle, and the rebuild then overwrites the
            // cache file.
            if (args.NoCache)
            {
                return false;
            }

            if (!FileUtil.FileExists(cacheFileName))
            {
                return false;
            }

            var physicalFileName = FileUtil.MapPath(cacheFileName);
            var fileInfo = new FileInfo(physicalFileName);
            var lastModified = fileInfo.LastWriteTimeUtc;
            var cachedEtag = FileUtil.ReadFromFile(physicalFileName + ".etag");
            // The stored ETag is added before the comparison so the client's ETag is checked
            // against the bundle's value.
            args.ETag.Add(cachedEtag);

            if (!args.IsContentModified(lastModified))
            {
                args.SetNotModified();
                return true;
            }

            if (!args.IsETagModified(args.ETag))
            {
                args.SetNotModified();
                return true;
            }

            // The cached text is streamed only when the client's copy is stale by both date and
            // ETag.
            args.SetContent(new FileStream(physicalFileName, FileMode.Open, FileAccess.Read, FileShare.Read), lastModified);
            return true;
        }

        private string GetCacheFileName(string fileName)
        {
            // MD5 yields 16 bytes, exactly the length the Guid constructor requires. Lowercasing
            // lets requests that differ only in case share one cache file.
            var fileCheckSum = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(fileName.ToLowerInvariant()));

            var cacheId = new ShortID(new Guid(fileCheckSum)).ToString();

            return Path.Combine(TempFolder.Folder, cacheId + ".bundle.js");
        }

        /// <summary>
        /// Writes the script.
        /// </summary>
        /// <param name="output">The output string builder</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="injectRequireName"></param>
        /// <param name="injectDefine"></param>
        private void WriteScript(StringBuilder output, ETag etag, string fileName, bool injectRequireName, bool injectDefine)
        {
            string moduleName = fileName;
            int pipeIndex = fileName.IndexOf('|');
            if (pipeIndex > 0)
            {
                // "mod|/scripts/a.js" gives module "mod" and file "/scripts/a.js"; without a pipe
                // the whole entry is both.
                moduleName = fileName.Left(pipeIndex);
                fileName = fileName.Mid(pipeIndex + 1);
            }

            string content = ClientHost.Scripts.ReadResolvedScriptFile(fileName, etag);
            if (injectDefine)
            {
                // Define is injected first, then the require name is injected into that result.
                content = ClientHost.Scripts.InjectDefine(content, moduleName);
            }

            if (injectRequireName)
            {
                content = ClientHost.Scripts.InjectRequireName(content, moduleName);
            }

            output.Append(content);
            // The separator keeps the last line of one script from running into the first line of
            // the next.
            output.Append("\r");
        }
    }
}
