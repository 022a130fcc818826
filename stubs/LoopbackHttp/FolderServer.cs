// Shared by the replacement servers in stubs/ (GoogleDriveServer, GraphServer), which each serve a
// folder on 127.0.0.1 as a cloud drive: the request loop, JSON replies, ranged downloads, and the
// ids they give the folder's items ("root", or the item's path below the root in base64url).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoopbackHttp
{
    internal static class FolderServer
    {
        /// <summary>Answers the requests on prefix one at a time; a request that throws gets the reply replyError makes of the exception.</summary>
        public static void Serve(string prefix, Action<HttpListenerRequest, HttpListenerResponse> handle, Action<HttpListenerResponse, Exception> replyError)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    try
                    {
                        replyError(context.Response, e);
                    }
                    catch (Exception)
                    {
                        // The client has gone.
                    }
                }
            }
        }

        public static void Reply(HttpListenerResponse response, int status, JToken body, string contentType)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>The file's content, or the part a "Range: bytes=first-[last]" header asks for.</summary>
        public static void SendContent(HttpListenerRequest request, HttpListenerResponse response, FileInfo file)
        {
            var content = File.ReadAllBytes(file.FullName);
            long first = 0, last = content.Length - 1;
            var range = Regex.Match(request.Headers["Range"] ?? "", @"bytes=(\d+)-(\d*)");
            if (range.Success)
            {
                first = long.Parse(range.Groups[1].Value);
                if (range.Groups[2].Value.Length != 0)
                    last = Math.Min(last, long.Parse(range.Groups[2].Value));
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {first}-{last}/{content.Length}";
            }
            var length = (int)Math.Max(0, last - first + 1);
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = length;
            response.OutputStream.Write(content, (int)Math.Min(first, content.Length), length);
            response.Close();
        }

        public static string IdOf(string root, FileSystemInfo info)
        {
            var relative = info.FullName.TrimEnd('/').Substring(root.TrimEnd('/').Length).Trim('/');
            return relative.Length == 0 ? "root" : Convert.ToBase64String(Encoding.UTF8.GetBytes(relative)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>The path below the root that id names ("" for "root"), or null when id is no such name.</summary>
        public static string PathOf(string id)
        {
            if (id == "root")
                return "";
            var base64 = id.Replace('-', '+').Replace('_', '/');
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
