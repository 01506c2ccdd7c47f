/*
 * Serves a single control script: nothing is set when the file is missing, a not-modified answer
 * is given when the client's copy is current by date or ETag, and otherwise the file is streamed
 * with its last write time.
 */
using Sitecore.IO;
using Sitecore.Resources.Pipelines.ResolveScript;
using System.IO;

namespace Sitecore.Support.Resources.Pipelines.ResolveScript
{
    public class Controls : Sitecore.Resources.Pipelines.ResolveScript.Controls
    {
        /// <summary>
        /// Loads the file.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <param name="fileName">Name of the file.</param>
        protected override void LoadFile(ResolveScriptArgs args, string fileName)
        {
            // Returning leaves the args unset, so the request is left to whatever handles an unset
            // result.
            if (!FileUtil.FileExists(fileName))
            {
                return;
            }

            var physicalFileName = Path.GetFullPath(FileUtil.MapPath(fileName));
            var fileInfo = new FileInfo(physicalFileName);
            var lastModified = fileInfo.LastWriteTimeUtc;

            // The file is added to the ETag before either check so the ETag comparison reflects
            // this file.
            args.ETag.AddFile(fileName);

            if (!args.IsContentModified(lastModified))
            {
                args.SetNotModified();
                return;
            }

            if (!args.IsETagModified(args.ETag))
            {
                args.SetNotModified();
                return;
            }

            // The stream is opened with shared read access so other readers of the same file are
            // not blocked.
            args.SetContent(new FileStream(physicalFileName, FileMode.Open, FileAccess.Read, FileShare.Read), lastModified);
        }
    }
}
