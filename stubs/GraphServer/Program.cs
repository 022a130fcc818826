// Replacement for Microsoft Graph's OneDrive API (graph.microsoft.com), which these machines can't
// reach, for the helper's OneDrive device. An HttpListener on 127.0.0.1 serving a folder as the
// signed-in user's drive: what it lists is what is in that folder, and changes go to it. It
// answers only the requests the helper's Graph client sends (below /v1.0):
//   GET    /me/drive                                       the drive
//   GET    /drives/{d}/root, /drives/{d}/root:/{path}:     an item
//   GET    /drives/{d}/root:/{path}:/content               a file's content
//   POST   /drives/{d}/root:/{path}:/children              a new folder (conflictBehavior)
//   GET    /drives/{d}/items/{id}/children                 children ($filter=folder ne null, $top)
//   PATCH  /drives/{d}/items/{id}                          a new name and/or file system times
//   DELETE /drives/{d}/items/{id}
//   PUT    /drives/{d}/items/root:/{path}:/content         a small file
//   POST   /drives/{d}/items/root:/{path}:/createUploadSession, then ranged PUTs to its uploadUrl
//   GET    @microsoft.graph.downloadUrl                    a file's content, Range honoured
// It accepts only the access tokens the MSAL stand-in (stubs/Msal) issues: "<account>.<HMAC-SHA256
// of the account>" keyed with the environment variable SYNCFOLDER_MSAL_TOKEN_KEY.
// Usage: GraphServer.exe <port> <folder> [<ms each upload slice takes, as on a slow line>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LoopbackHttp;
using Newtonsoft.Json.Linq;

namespace GraphServer
{
    internal static class Program
    {
        private const string DriveId = "drive1";
        private static readonly Dictionary<string, Upload> sUploads = new Dictionary<string, Upload>();
        private static string sRoot;
        private static string sPrefix;
        private static int sSliceDelay;

        private sealed class Upload
        {
            public string Path;
            public MemoryStream Content = new MemoryStream();
        }

        private sealed class GraphError : Exception
        {
            public GraphError(int status, string code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }

            public int Status { get; }
            public string Code { get; }
        }

        private static void Main(string[] args)
        {
            sRoot = Path.GetFullPath(args[1]).TrimEnd('/');
            Directory.CreateDirectory(sRoot);
            sPrefix = $"http://127.0.0.1:{args[0]}/";
            sSliceDelay = args.Length > 2 ? int.Parse(args[2]) : 0;
            Console.WriteLine("Microsoft Graph replacement on " + sPrefix + "v1.0 serving " + sRoot);
            FolderServer.Serve(sPrefix, Handle, (response, e) =>
            {
                var error = e as GraphError ?? new GraphError(500, "generalException", e.Message);
                Reply(response, error.Status, new JObject { ["error"] = new JObject { ["code"] = error.Code, ["message"] = error.Message } });
            });
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var rawPath = request.RawUrl.Split('?')[0];
            var method = request.HttpMethod;

            // Upload sessions and download URLs are pre-authenticated, as on OneDrive.
            var upload = Regex.Match(rawPath, "^/upload/(\\w+)$");
            if (upload.Success)
            {
                UploadSlice(request, response, upload.Groups[1].Value);
                return;
            }
            var download = Regex.Match(rawPath, "^/download/([\\w-]+)$");
            if (download.Success && method == "GET")
            {
                FolderServer.SendContent(request, response, Find(download.Groups[1].Value) as FileInfo ?? throw new GraphError(404, "itemNotFound", "Not a file"));
                return;
            }

            CheckToken(request.Headers["Authorization"]);
            var api = Regex.Replace(rawPath, "^/v1\\.0/+", "/");
            if (api == "/me/drive" && method == "GET")
            {
                // Only the id and drive type are returned, while Graph's drive resource also
                // carries the owner, quota and more.
                Reply(response, 200, new JObject { ["id"] = DriveId, ["driveType"] = "personal" });
                return;
            }

            // /drives/{d}/root, /drives/{d}/(items/)?root:/{path}:[/action], /drives/{d}/items/{id}[/action]
            var byPath = Regex.Match(api, "^/drives/[^/]+/(?:items/)?root(?::/(.*?):)?(?:/(\\w+))?$");
            var byId = Regex.Match(api, "^/drives/[^/]+/items/([\\w-]+)(?:/(\\w+))?$");
            string relative;
            string action;
            if (byPath.Success)
            {
                relative = Uri.UnescapeDataString(byPath.Groups[1].Value).Replace('\\', '/').Trim('/');
                action = byPath.Groups[2].Value;
            }
            else if (byId.Success)
            {
                relative = RelativeOf(Find(byId.Groups[1].Value));
                action = byId.Groups[2].Value;
            }
            else
            {
                throw new GraphError(400, "invalidRequest", "Unsupported request: " + method + " " + rawPath);
            }
            var path = relative.Length == 0 ? sRoot : Path.Combine(sRoot, relative);

            switch (method + " " + action)
            {
                case "GET ":
                    Reply(response, 200, Describe(Existing(path)));
                    break;
                case "GET content":
                    FolderServer.SendContent(request, response, Existing(path) as FileInfo ?? throw new GraphError(404, "itemNotFound", "Not a file"));
                    break;
                case "GET children":
                    Children(request, response, Existing(path) as DirectoryInfo ?? throw new GraphError(404, "itemNotFound", "Not a folder"));
                    break;
                case "POST children":
                    Reply(response, 201, Describe(CreateFolder(Existing(path) as DirectoryInfo, JObject.Parse(ReadBody(request)))));
                    break;
                case "PATCH ":
                    Reply(response, 200, Describe(Update(Existing(path), JObject.Parse(ReadBody(request)))));
                    break;
                case "DELETE ":
                    // Items are removed for good, with folders removed recursively, whereas
                    // OneDrive's delete moves them to the recycle bin.
                    var item = Existing(path);
                    if (item is DirectoryInfo folder)
                        folder.Delete(true);
                    else
                        item.Delete();
                    response.StatusCode = 204;
                    response.Close();
                    break;
                case "PUT content":
                    // Any size is accepted here, while Graph limits this simple upload in size and
                    // expects an upload session for larger files.
                    using (var file = File.Create(path))
                        request.InputStream.CopyTo(file);
                    Reply(response, 201, Describe(new FileInfo(path)));
                    break;
                case "POST createUploadSession":
                    var session = Guid.NewGuid().ToString("N");
                    // A session lasts until its last slice or a DELETE and never expires here,
                    // even though an expirationDateTime is reported.
                    sUploads[session] = new Upload { Path = path };
                    Reply(response, 200, new JObject
                    {
                        ["uploadUrl"] = sPrefix + "upload/" + session,
                        ["expirationDateTime"] = DateTime.UtcNow.AddHours(1),
                        ["nextExpectedRanges"] = new JArray("0-")
                    });
                    break;
                default:
                    throw new GraphError(400, "invalidRequest", "Unsupported request: " + method + " " + rawPath);
            }
        }

        private static void CheckToken(string authorization)
        {
            var token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
            var dot = token.LastIndexOf('.');
            if (dot > 0)
            {
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("SYNCFOLDER_MSAL_TOKEN_KEY") ?? "")))
                {
                    var signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(token.Substring(0, dot)))).Replace("-", "");
                    if (signature == token.Substring(dot + 1))
                        return;
                }
            }
            throw new GraphError(401, "InvalidAuthenticationToken", "Access token validation failure.");
        }

        private static void Children(HttpListenerRequest request, HttpListenerResponse response, DirectoryInfo folder)
        {
            var foldersOnly = (request.QueryString["$filter"] ?? "").Replace(" ", "") == "foldernenull";
            var top = int.Parse(request.QueryString["$top"] ?? "200");
            // The $skiptoken is read as a plain offset into the name-sorted list, whereas Graph's
            // skip tokens are opaque.
            var skip = int.Parse(request.QueryString["$skiptoken"] ?? "0");
            var children = folder.GetFileSystemInfos().Where(i => !foldersOnly || i is DirectoryInfo).OrderBy(i => i.Name, StringComparer.Ordinal).ToList();
            var page = new JObject { ["value"] = new JArray(children.Skip(skip).Take(top).Select(Describe)) };
            if (skip + top < children.Count)
            {
                var next = sPrefix + "v1.0" + Regex.Replace(request.Url.AbsolutePath, "^/v1\\.0", "") + $"?$top={top}&$skiptoken={skip + top}";
                page["@odata.nextLink"] = foldersOnly ? next + "&$filter=folder%20ne%20null" : next;
            }
            Reply(response, 200, page);
        }

        /// <summary>conflictBehavior: fail, replace, or rename (the default) to "name 1", "name 2", ...</summary>
        private static DirectoryInfo CreateFolder(DirectoryInfo parent, JObject item)
        {
            if (parent == null)
                throw new GraphError(404, "itemNotFound", "The parent is not a folder");
            var name = (string)item["name"];
            var path = Path.Combine(parent.FullName, name);
            switch ((string)item["@microsoft.graph.conflictBehavior"] ?? "rename")
            {
                case "fail" when Directory.Exists(path) || File.Exists(path):
                    throw new GraphError(409, "nameAlreadyExists", "An item with the same name already exists");
                case "rename":
                    for (var n = 1; Directory.Exists(path) || File.Exists(path); n++)
                        path = Path.Combine(parent.FullName, name + " " + n);
                    break;
            }
            // With replace, an existing folder is kept along with its children instead of being
            // replaced as in Graph, and an existing file of that name makes CreateDirectory throw.
            var folder = Directory.CreateDirectory(path);
            SetTimes(folder, item["fileSystemInfo"]);
            return folder;
        }

        private static FileSystemInfo Update(FileSystemInfo info, JObject changes)
        {
            // Only name and lastModifiedDateTime are applied, whereas Graph also moves an item
            // when a new parentReference is sent.
            var name = (string)changes["name"];
            if (name != null && name != info.Name)
            {
                var target = Path.Combine(Path.GetDirectoryName(info.FullName), name);
                if (info is DirectoryInfo folder)
                    folder.MoveTo(target);
                else
                    ((FileInfo)info).MoveTo(target);
                info = info is DirectoryInfo ? (FileSystemInfo)new DirectoryInfo(target) : new FileInfo(target);
            }
            SetTimes(info, changes["fileSystemInfo"]);
            return info;
        }

        private static void UploadSlice(HttpListenerRequest request, HttpListenerResponse response, string session)
        {
            if (!sUploads.TryGetValue(session, out var upload))
                throw new GraphError(404, "itemNotFound", "No such upload session");
            if (request.HttpMethod == "DELETE")
            {
                sUploads.Remove(session);
                response.StatusCode = 204;
                response.Close();
                return;
            }
            // Content-Range: bytes <first>-<last>/<total>
            var range = Regex.Match(request.Headers["Content-Range"] ?? "", "bytes (\\d+)-(\\d+)/(\\d+)");
            // Only the start offset is checked, while Graph also requires every slice except the
            // last to be a multiple of 320 KiB.
            if (!range.Success || long.Parse(range.Groups[1].Value) != upload.Content.Length)
                throw new GraphError(416, "invalidRange", "The slice does not start at the next expected byte");
            request.InputStream.CopyTo(upload.Content);
            System.Threading.Thread.Sleep(sSliceDelay);
            var total = long.Parse(range.Groups[3].Value);
            if (upload.Content.Length < total)
            {
                Reply(response, 202, new JObject { ["expirationDateTime"] = DateTime.UtcNow.AddHours(1), ["nextExpectedRanges"] = new JArray(upload.Content.Length + "-") });
                return;
            }
            sUploads.Remove(session);
            File.WriteAllBytes(upload.Path, upload.Content.ToArray());
            Reply(response, 201, Describe(new FileInfo(upload.Path)));
        }

        private static void SetTimes(FileSystemInfo info, JToken fileSystemInfo)
        {
            if (fileSystemInfo?["lastModifiedDateTime"] != null)
                info.LastWriteTimeUtc = ((DateTime)fileSystemInfo["lastModifiedDateTime"]).ToUniversalTime();
        }

        private static FileSystemInfo Existing(string path)
        {
            if (Directory.Exists(path))
                return new DirectoryInfo(path);
            if (File.Exists(path))
                return new FileInfo(path);
            throw new GraphError(404, "itemNotFound", "Item does not exist");
        }

        private static string RelativeOf(FileSystemInfo info) => info.FullName.TrimEnd('/').Substring(sRoot.Length).Trim('/');

        private static string IdOf(FileSystemInfo info) => FolderServer.IdOf(sRoot, info);

        private static FileSystemInfo Find(string id) => Existing(Path.Combine(sRoot, FolderServer.PathOf(id) ?? throw new GraphError(404, "itemNotFound", "Item does not exist")));

        private static JObject Describe(FileSystemInfo info)
        {
            var times = new JObject { ["createdDateTime"] = info.CreationTimeUtc, ["lastModifiedDateTime"] = info.LastWriteTimeUtc };
            var item = new JObject
            {
                ["id"] = IdOf(info),
                ["name"] = IdOf(info) == "root" ? "root" : info.Name,
                ["createdDateTime"] = info.CreationTimeUtc,
                ["lastModifiedDateTime"] = info.LastWriteTimeUtc,
                ["fileSystemInfo"] = times
            };
            if (IdOf(info) != "root")
                item["parentReference"] = new JObject { ["driveId"] = DriveId, ["id"] = IdOf(info is DirectoryInfo d ? d.Parent : ((FileInfo)info).Directory) };
            if (info is FileInfo file)
            {
                item["size"] = file.Length;
                // Every file is typed application/octet-stream, unlike Graph, which reports each
                // file's own MIME type.
                item["file"] = new JObject { ["mimeType"] = "application/octet-stream" };
                // This URL never expires, whereas Graph's download URLs are short-lived.
                item["@microsoft.graph.downloadUrl"] = sPrefix + "download/" + IdOf(info);
            }
            else
            {
                // Folders report a size of 0 here, while Graph gives a folder the total size of
                // its contents.
                item["size"] = 0;
                item["folder"] = new JObject { ["childCount"] = ((DirectoryInfo)info).GetFileSystemInfos().Length };
            }
            return item;
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static void Reply(HttpListenerResponse response, int status, JToken body) => FolderServer.Reply(response, status, body, "application/json");
    }
}
