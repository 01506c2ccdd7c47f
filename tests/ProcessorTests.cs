/*
 * Builds a throwaway site under the temp folder, makes it the current directory so
 * FileUtil.MapPath resolves against it, and loads every allowedFile entry of
 * ScriptProcessors.config into the shared bundle processor. Each test then passes a request name
 * through Bundle and then Controls, in the same way as the example host's loop. It checks the
 * joined text, which files are let through, caching in the temp folder and the not-modified
 * answers. The processors and their allowed list are static, so state from one test carries into
 * the next.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using Sitecore.Resources.Pipelines.ResolveScript;
using Xunit;
using Bundle = Sitecore.Support.Resources.Pipelines.ResolveScript.Bundle;
using Controls = Sitecore.Support.Resources.Pipelines.ResolveScript.Controls;

namespace Tests
{
    /// <summary>
    /// Runs the processors in a temporary site; one collection, since the allowed list is static.
    /// </summary>
    [Collection("Processors")]
    public class ProcessorTests
    {
        /// <summary>
        /// A holds an anonymous define, so the naming option has something to rename; B holds none.
        /// </summary>
        private const string A = "define(function () { return 'a'; });";
        private const string B = "var b = 2;";
        /// <summary>
        /// A random folder name, so separate runs don't share files.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Shared by all tests: a folder added by one test stays allowed for the tests that follow.
        /// </summary>
        private static readonly Bundle Bundle = new Bundle();
        private static readonly Controls Controls = new Controls();

        /// <summary>
        /// Write uses absolute paths under Root, so files can be written before the directory
        /// switch. The switch still has to happen before any processor maps a path.
        /// </summary>
        static ProcessorTests()
        {
            Write("scripts/a.js", A);
            Write("scripts/b.js", B);
            Write("scripts/c.txt", "c");
            Write("lib/l.txt", "l");
            // secret.js, c.txt and scripts-old exist so that rejected requests would find real
            // files if they got through.
            Write("secret.js", "s");
            Write("scripts-old/o.js", "o");
            Directory.SetCurrentDirectory(Root);
            var config = new XmlDocument();
            config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScriptProcessors.config"));
            foreach (XmlNode node in config.SelectNodes("//allowedFile"))
            {
                Bundle.AddAllowedFile(node);
            }
        }

        [Fact]
        public void Bundle_JoinsAllowedFilesInRequestOrder()
        {
            var args = Run(BundleOf("/scripts/b.js,/scripts/a.js"));
            Assert.True(args.Aborted);
            // Every file ends with "\r", and request order wins: b comes before a. Aborted means
            // Bundle stopped the pipeline and Controls never ran.
            Assert.Equal(B + "\r" + A + "\r", Text(args));

            // With n=1 and d=1 the test expects a's anonymous define to be named by its path, and
            // a define named m to be appended after b.
            string named = Text(Run(BundleOf("/scripts/a.js,m|/scripts/b.js", "&n=1&d=1")));
            Assert.StartsWith("define(\"/scripts/a.js\", function", named);
            Assert.Contains(B + "\ndefine(\"m\", function () {});", named);
        }

        [Fact]
        public void AllowedFiles_LeaveOutOtherPathsAndRepeats()
        {
            // Escapes out of the scripts folder, rooted and drive paths, a wrong extension, a
            // folder that only shares the prefix, blanks, and case or rooted repeats of a.js. Only
            // one copy of A may remain.
            string files = string.Join(",", "/scripts/../secret.js", "/scripts/../../secret.js", Root + "/secret.js",
                Root + "/scripts/../secret.js", "c:/scripts/a.js", "/scripts/c.txt", "/scripts-old/o.js", "", " ",
                "/scripts/a.js", "/SCRIPTS/A.JS", Root + "/scripts/a.js");
            Assert.Equal(A + "\r", Text(Run(BundleOf(files))));
        }

        [Fact]
        public void AllowedFile_WithoutExtensions_AllowsAny()
        {
            // Carries a folder but no extensions attribute.
            var node = new XmlDocument().CreateElement("allowedFile");
            node.SetAttribute("folder", "/lib");
            Bundle.AddAllowedFile(node);
            Assert.Equal("l\r", Text(Run(BundleOf("/lib/l.txt"))));
        }

        [Fact]
        public void CachedBundle_IsAnsweredFromTheTempFolder_UntilNoCache()
        {
            Write("scripts/n.js", "1");
            string request = BundleOf("/scripts/n.js", "&c=1");
            // With c=1 the answer is kept, so rewriting n.js to "2" still yields "1" and the same
            // LastModified.
            var first = Run(request);
            Assert.Equal("1\r", Text(first));
            Write("scripts/n.js", "2");
            var cached = Run(request);
            Assert.Equal("1\r", Text(cached));
            Assert.Equal(first.LastModified, cached.LastModified);
            Assert.True(Run(request, r => r.IfNoneMatch = first.ETag.ToString()).NotModified);
            // IsContentModified truncates to whole seconds: with LastModified 12:00:05.7,
            // 12:00:05.7 is not before 12:00:05, so the answer is not modified.
            Assert.True(Run(request, r => r.IfModifiedSince = first.LastModified).NotModified);
            // Here 12:00:04.7 is before 12:00:05, so the content is sent again.
            Assert.Equal("1\r", Text(Run(request, r => r.IfModifiedSince = first.LastModified.AddSeconds(-1))));
            // NoCache rebuilds the bundle from the file, and the plain request after it sees the
            // rebuilt copy.
            Assert.Equal("2\r", Text(Run(request, r => r.NoCache = true)));
            Assert.Equal("2\r", Text(Run(request)));
        }

        [Fact]
        public void Controls_ServesOneFile_NotModifiedByTagOrDate_MissingFileUnset()
        {
            // Controls.Process drops "?v=1" before LoadFile, and it does not abort.
            var args = Run("scripts/a.js?v=1");
            Assert.False(args.Aborted);
            Assert.Equal(A, Text(args));
            Assert.Equal(File.GetLastWriteTimeUtc(Root + "/scripts/a.js"), args.LastModified);
            Assert.True(Run("scripts/a.js", r => r.IfNoneMatch = args.ETag.ToString()).NotModified);
            Assert.True(Run("scripts/a.js", r => r.IfModifiedSince = args.LastModified).NotModified);
            // Content stays null, which the example host turns into 404.
            var missing = Run("scripts/missing.js");
            Assert.Null(missing.Content);
            Assert.False(missing.NotModified);
        }

        private static void Write(string name, string text)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string BundleOf(string files, string options = "")
        {
            // The file list is URL-encoded so that commas and "|" survive; the options are
            // appended raw.
            return "bundles/bundle.js?f=" + HttpUtility.UrlEncode(files) + options;
        }

        private static ResolveScriptArgs Run(string fileName, Action<ResolveScriptArgs> request = null)
        {
            var args = new ResolveScriptArgs(fileName);
            // Sets the request's conditional fields before any processor reads them.
            request?.Invoke(args);
            Bundle.Process(args);
            if (!args.Aborted)
            {
                Controls.Process(args);
            }

            return args;
        }

        private static string Text(ResolveScriptArgs args)
        {
            // Content is either a Stream or a string; the reader disposes the stream.
            var stream = args.Content as Stream;
            if (stream == null)
            {
                return (string)args.Content;
            }

            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
