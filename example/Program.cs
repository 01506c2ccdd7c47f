// Plays the host's part: loads the registration config and serves script requests over HTTP; see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Sitecore.Resources.Pipelines.ResolveScript;

namespace Example
{
    /// <summary>Runs the processors of a registration config for each script request.</summary>
    public static class Program
    {
        /// <summary>Arguments: the config file, the site folder and the prefix to listen on.</summary>
        public static void Main(string[] arguments)
        {
            // The arguments are the config file, the site folder and the listener prefix, in that
            // order.
            var config = new XmlDocument();
            config.Load(arguments[0]);
            // FileUtil.MapPath resolves paths against the current directory, so this has to happen
            // before any request.
            Directory.SetCurrentDirectory(arguments[1]);
            var processors = new List<ResolveScriptProcessor>();
            // Processors run in document order.
            foreach (XmlElement node in config.SelectNodes("//processor"))
            {
                // throwOnError makes an unknown type stop startup; the type needs a public
                // parameterless constructor.
                object processor = Activator.CreateInstance(Type.GetType(node.GetAttribute("type"), true));
                // Each child node of an element with a method attribute becomes one call to that
                // public method.
                foreach (XmlElement list in node.SelectNodes("*[@method]"))
                {
                    var method = processor.GetType().GetMethod(list.GetAttribute("method"));
                    foreach (XmlNode child in list.ChildNodes)
                    {
                        method.Invoke(processor, new object[] { child });
                    }
                }

                // Throws if the type isn't a ResolveScriptProcessor.
                processors.Add((ResolveScriptProcessor)processor);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(arguments[2]);
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                // Drops the leading "/" and keeps the query: "/scripts/a.js?v=1" becomes
                // "scripts/a.js?v=1".
                var args = new ResolveScriptArgs(request.RawUrl.Substring(1));
                // A missing header joins as empty, so either header is enough.
                args.NoCache = (request.Headers["Cache-Control"] + request.Headers["Pragma"]).Contains("no-cache");
                // Quotes are trimmed so the value compares with ETag.ToString().
                args.IfNoneMatch = request.Headers["If-None-Match"]?.Trim('"');
                DateTime since;
                // A missing or unparsable date leaves IfModifiedSince null, which counts as
                // modified.
                if (DateTime.TryParse(request.Headers["If-Modified-Since"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out since))
                {
                    args.IfModifiedSince = since;
                }

                foreach (ResolveScriptProcessor processor in processors)
                {
                    processor.Process(args);
                    if (args.Aborted)
                    {
                        break;
                    }
                }

                HttpListenerResponse response = context.Response;
                // Not-modified takes precedence over content; with neither the answer is 404.
                response.StatusCode = args.NotModified ? 304 : args.Content != null ? 200 : 404;
                if (response.StatusCode == 200)
                {
                    response.AddHeader("Last-Modified", args.LastModified.ToString("r"));
                    response.AddHeader("ETag", "\"" + args.ETag + "\"");
                    // String content is sent as UTF-8; the stream is disposed after the copy.
                    using (Stream content = args.Content as Stream ?? new MemoryStream(Encoding.UTF8.GetBytes((string)args.Content)))
                    {
                        content.CopyTo(response.OutputStream);
                    }
                }

                response.Close();
            }
        }
    }
}
