// Replacement for Google's Drive v3 service (www.googleapis.com), which these machines can't
// reach, for the helper's Google Drive device. An HttpListener on 127.0.0.1 serving a folder: what
// it lists is what is in that folder (folders are folders, files are files), and changes go to it.
// It answers only the requests the helper's Drive client sends:
//   GET    /drive/v3/about                      the signed-in user
//   GET    /drive/v3/files?q=...&pageToken=...  a folder's children (q: 'id' in parents, name = '..',
//                                              mimeType = / != folder, trashed = false), 100 a page
//   POST   /drive/v3/files                      a new folder (metadata)
//   GET    /drive/v3/files/{id}[?alt=media]     metadata, or the content (Range honoured)
//   PATCH  /drive/v3/files/{id}                 a new name and/or modified time
//   DELETE /drive/v3/files/{id}
//   POST   /upload/drive/v3/files?uploadType=resumable, then PUT chunks: a new file
// Google's sign-in is not rebuilt: POST /token?user=<user>&email=<address> issues the token a
// finished sign-in leaves in the helper's FileDataStore (the response is that token, as stored),
// and every Drive request must carry a token issued here.
// Usage: GoogleDriveServer.exe <port> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using LoopbackHttp;
using Newtonsoft.Json.Linq;

namespace GoogleDriveServer
{
    internal static class Program
    {
        private const string FolderMimeType = "application/vnd.google-apps.folder";
        private const int PageSize = 100;
        private static readonly Dictionary<string, string> sTokens = new Dictionary<string, string>();
        private static readonly Dictionary<string, Upload> sUploads = new Dictionary<string, Upload>();
        private static string sRoot;
        private static string sPrefix;

        private sealed class Upload
        {
            public JObject Metadata;
            public MemoryStream Content = new MemoryStream();
        }

        private sealed class HttpError : Exception
        {
            public HttpError(int code, string reason, string message) : base(message)
            {
                Code = code;
                Reason = reason;
            }

            public int Code { get; }
            public string Reason { get; }
        }

        private static void Main(string[] args)
        {
            sRoot = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(sRoot);
            sPrefix = $"http://127.0.0.1:{args[0]}/";
            Console.WriteLine("Google Drive replacement on " + sPrefix + " serving " + sRoot);
            FolderServer.Serve(sPrefix, Handle, (response, e) =>
            {
                var error = e as HttpError ?? new HttpError(500, "backendError", e.Message);
                Reply(response, error.Code, new JObject { ["error"] = new JObject { ["code"] = error.Code, ["message"] = error.Message, ["errors"] = new JArray(new JObject { ["domain"] = "global", ["reason"] = error.Reason, ["message"] = error.Message }) } });
            });
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/token")
            {
                var token = Guid.NewGuid().ToString("N");
                sTokens[token] = request.QueryString["email"];
                var issued = DateTime.Now;
                // The token lasts a year and comes with no refresh token, whereas Google's access
                // tokens usually expire after about an hour and are renewed with a refresh token.
                Reply(response, 200, new JObject
                {
                    ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 365 * 24 * 3600, ["refresh_token"] = null,
                    ["scope"] = "https://www.googleapis.com/auth/drive", ["Issued"] = issued, ["IssuedUtc"] = issued.ToUniversalTime()
                });
                return;
            }

            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !sTokens.TryGetValue(authorization.Substring(7), out var email))
                throw new HttpError(401, "authError", "Invalid Credentials");

            if (path == "/drive/v3/about" && request.HttpMethod == "GET")
            {
                // Only the user is returned, and any fields parameter is ignored, while Drive's
                // about resource also reports storage quota and more.
                Reply(response, 200, new JObject { ["kind"] = "drive#about", ["user"] = new JObject { ["kind"] = "drive#user", ["displayName"] = email.Split('@')[0], ["emailAddress"] = email } });
            }
            else if (path == "/drive/v3/files" && request.HttpMethod == "GET")
            {
                List(request, response);
            }
            else if (path == "/drive/v3/files" && request.HttpMethod == "POST")
            {
                var metadata = JObject.Parse(ReadBody(request));
                // Drive also creates metadata-only files of any type, but this stub rejects
                // everything except folders.
                if ((string)metadata["mimeType"] != FolderMimeType)
                    throw new HttpError(400, "badRequest", "Only folders are created without content");
                // Names map to real folder entries, so a folder name that is already taken gives
                // back the existing folder, unlike Drive, which lets siblings share a name.
                var folder = Directory.CreateDirectory(Child(metadata));
                SetTimes(folder, metadata);
                Reply(response, 200, Describe(folder));
            }
            else if (path.StartsWith("/drive/v3/files/"))
            {
                var info = Find(path.Substring("/drive/v3/files/".Length));
                switch (request.HttpMethod)
                {
                    case "GET" when request.QueryString["alt"] == "media":
                        SendContent(request, response, info);
                        break;
                    case "GET":
                        Reply(response, 200, Describe(info));
                        break;
                    case "PATCH":
                        // Only name and modifiedTime are applied, and any other metadata in the
                        // body is ignored, unlike Drive.
                        Reply(response, 200, Describe(Update(info, JObject.Parse(ReadBody(request)))));
                        break;
                    case "DELETE":
                        if (info is DirectoryInfo folder)
                            folder.Delete(true);
                        else
                            info.Delete();
                        response.StatusCode = 204;
                        response.Close();
                        break;
                    default:
                        throw new HttpError(405, "methodNotAllowed", request.HttpMethod);
                }
            }
            else if (path == "/upload/drive/v3/files" && request.QueryString["uploadType"] == "resumable")
            {
                Resumable(request, response);
            }
            else
            {
                throw new HttpError(404, "notFound", "No such method: " + request.HttpMethod + " " + path);
            }
        }

        private static void List(HttpListenerRequest request, HttpListenerResponse response)
        {
            string parent = null, name = null, mimeType = null;
            bool? isFolder = null;
            // Clauses such as: 'id' in parents | name = 'a\'b' | mimeType != 'x' | trashed = false
            foreach (Match clause in Regex.Matches(request.QueryString["q"] ?? "", @"(?:'((?:[^'\\]|\\.)*)' in parents|(\w+) (!?=) (?:'((?:[^'\\]|\\.)*)'|(\w+)))(?: and |$)"))
            {
                if (clause.Groups[1].Success)
                {
                    parent = Unescape(clause.Groups[1].Value);
                    continue;
                }
                var value = clause.Groups[4].Success ? Unescape(clause.Groups[4].Value) : clause.Groups[5].Value;
                switch (clause.Groups[2].Value)
                {
                    case "name": name = value; break;
                    case "mimeType": mimeType = value; isFolder = (value == FolderMimeType) == (clause.Groups[3].Value == "="); break;
                    case "trashed": break;
                    // Clauses on trashed are accepted because nothing is ever trashed here, and
                    // any other field gives a 400, where Drive's query language accepts many more.
                    default: throw new HttpError(400, "invalidQuery", "Unsupported query: " + clause.Value);
                }
            }
            if (parent == null || (mimeType != null && mimeType != FolderMimeType))
                throw new HttpError(400, "invalidQuery", "Unsupported query: " + request.QueryString["q"]);

            var folder = Find(parent) as DirectoryInfo ?? throw new HttpError(404, "notFound", "File not found: " + parent);
            var children = folder.GetFileSystemInfos()
                .Where(i => (name == null || i.Name == name) && (isFolder == null || (i is DirectoryInfo) == isFolder))
                .OrderBy(i => i.Name, StringComparer.Ordinal).ToList();
            // The pageToken is a plain offset into the name-sorted list, and pageSize is ignored,
            // whereas Drive's page tokens are opaque and its page size follows pageSize.
            var start = int.Parse(request.QueryString["pageToken"] ?? "0");
            var page = new JObject { ["kind"] = "drive#fileList", ["files"] = new JArray(children.Skip(start).Take(PageSize).Select(Describe)) };
            if (start + PageSize < children.Count)
                page["nextPageToken"] = (start + PageSize).ToString();
            Reply(response, 200, page);
        }

        private static void Resumable(HttpListenerRequest request, HttpListenerResponse response)
        {
            var uploadId = request.QueryString["upload_id"];
            if (request.HttpMethod == "POST")
            {
                uploadId = Guid.NewGuid().ToString("N");
                // A session stays until its last chunk arrives and never expires here, while
                // Drive's resumable session URIs do expire.
                sUploads[uploadId] = new Upload { Metadata = JObject.Parse(ReadBody(request)) };
                response.Headers["Location"] = sPrefix + "upload/drive/v3/files?uploadType=resumable&upload_id=" + uploadId;
                response.StatusCode = 200;
                response.Close();
                return;
            }
            if (request.HttpMethod != "PUT" || uploadId == null || !sUploads.TryGetValue(uploadId, out var upload))
                throw new HttpError(404, "notFound", "No such upload");

            // Content-Range: "bytes <first>-<last>/<total or *>" or "bytes */<total>".
            var range = Regex.Match(request.Headers["Content-Range"] ?? "", @"bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)");
            Body(request).CopyTo(upload.Content);
            var total = range.Groups[3].Value;
            if (total == "*" || upload.Content.Length < long.Parse(total))
            {
                response.StatusCode = 308;
                if (upload.Content.Length > 0)
                    response.Headers["Range"] = "bytes=0-" + (upload.Content.Length - 1);
                response.Close();
                return;
            }
            sUploads.Remove(uploadId);
            var path = Child(upload.Metadata);
            File.WriteAllBytes(path, upload.Content.ToArray());
            var file = new FileInfo(path);
            SetTimes(file, upload.Metadata);
            Reply(response, 200, Describe(file));
        }

        private static void SendContent(HttpListenerRequest request, HttpListenerResponse response, FileSystemInfo info)
        {
            if (!(info is FileInfo file))
                throw new HttpError(403, "fileNotDownloadable", "Only files have content");
            FolderServer.SendContent(request, response, file);
        }

        private static FileSystemInfo Update(FileSystemInfo info, JObject changes)
        {
            if (changes["name"] != null && (string)changes["name"] != info.Name)
            {
                var target = Path.Combine(Path.GetDirectoryName(info.FullName), (string)changes["name"]);
                if (info is DirectoryInfo folder)
                    folder.MoveTo(target);
                else
                    ((FileInfo)info).MoveTo(target);
                info = info is DirectoryInfo ? (FileSystemInfo)new DirectoryInfo(target) : new FileInfo(target);
            }
            SetTimes(info, changes);
            return info;
        }

        private static void SetTimes(FileSystemInfo info, JObject metadata)
        {
            if (metadata["modifiedTime"] != null)
                info.LastWriteTimeUtc = ((DateTime)metadata["modifiedTime"]).ToUniversalTime();
        }

        /// <summary>The path of a new item named in metadata, in its one parent.</summary>
        private static string Child(JObject metadata)
        {
            var parent = (string)metadata["parents"]?.First ?? "root";
            var folder = Find(parent) as DirectoryInfo ?? throw new HttpError(404, "notFound", "File not found: " + parent);
            return Path.Combine(folder.FullName, (string)metadata["name"]);
        }

        /// <summary>Ids are "root" or the item's path below the root, in base64url.</summary>
        private static string IdOf(FileSystemInfo info) => FolderServer.IdOf(sRoot, info);

        private static FileSystemInfo Find(string id)
        {
            var path = Path.Combine(sRoot, FolderServer.PathOf(id) ?? throw new HttpError(404, "notFound", "File not found: " + id));
            if (Directory.Exists(path))
                return new DirectoryInfo(path);
            if (File.Exists(path))
                return new FileInfo(path);
            throw new HttpError(404, "notFound", "File not found: " + id);
        }

        private static JObject Describe(FileSystemInfo info)
        {
            // Every file is typed application/octet-stream and every field is sent whatever fields
            // are asked for, while Drive keeps each file's own MIME type and returns only the
            // requested fields.
            var file = new JObject
            {
                ["kind"] = "drive#file",
                ["id"] = IdOf(info),
                ["name"] = IdOf(info) == "root" ? "My Drive" : info.Name,
                ["mimeType"] = info is DirectoryInfo ? FolderMimeType : "application/octet-stream",
                ["trashed"] = false,
                ["createdTime"] = info.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["modifiedTime"] = info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            if (info.FullName.TrimEnd('/') != sRoot.TrimEnd('/'))
                file["parents"] = new JArray(IdOf(info is DirectoryInfo folder ? folder.Parent : ((FileInfo)info).Directory));
            if (info is FileInfo content)
                file["size"] = content.Length.ToString();
            return file;
        }

        private static string Unescape(string quoted) => Regex.Replace(quoted, @"\\(.)", "$1");

        /// <summary>The request's content; the Google client gzips what it sends.</summary>
        private static Stream Body(HttpListenerRequest request)
        {
            return request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream;
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(Body(request), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static void Reply(HttpListenerResponse response, int status, JToken body) => FolderServer.Reply(response, status, body, "application/json; charset=UTF-8");
    }
}
