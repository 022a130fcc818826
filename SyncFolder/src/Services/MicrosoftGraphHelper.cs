/*
 * Reads OneDrive folder data through the Microsoft Graph REST API with a bearer token supplied by
 * the caller. GetOneDriveItem looks up one item by path. GetOneDriveFoldersAsync lists the
 * subfolders of the root or of a folder ID, following result pages when no count is given. Both
 * methods deserialize the JSON with Newtonsoft.Json into the nested content classes and report
 * through result objects with IsSuccess, an error code and a message.
 */
namespace SyncFolder.Services {
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Net.Http.Headers;
    using Model;
    using Newtonsoft.Json;
    using Microsoft.Graph.Models;

    public class MicrosoftGraphHelper {

        /// <summary>
        /// itemPath is relative to the drive root and uses '/' separators. A failing HTTP status
        /// yields the Graph error code and message; an exception yields ErrorCode "exception".
        /// </summary>
        public async static Task<GetDriveItemResult> GetOneDriveItem(string itemPath, string accessToken) {

            GetDriveItemResult result = new GetDriveItemResult();

            using HttpClient httpClient = new HttpClient();

            try {

                // Escapes each segment on its own so that the slashes stay path separators.
                // Example: "My Docs/a#b" becomes "My%20Docs/a%23b".
                string uri = "https://graph.microsoft.com/v1.0/me/drive/root:/" + string.Join("/", itemPath.Split('/').Select(Uri.EscapeDataString));

                var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                using HttpResponseMessage response = await httpClient.SendAsync(request);

                string content = await response.Content.ReadAsStringAsync();

                if(response.IsSuccessStatusCode) {

                    var json = JsonConvert.DeserializeObject<OneDriveItemContent>(content);

                    result.Item = new OneDriveItem {
                        // an item returned with root:/{path} api call is always a folder
                        ItemID = json.id,
                        Name = json.name,
                        IsFolder = true,
                    };

                    result.IsSuccess = true;
                }
                else {
                    // If the error body has no error object, Error is null. Reading its code then
                    // throws, and the catch reports the failure as "exception".
                    var json = JsonConvert.DeserializeObject<OneDriveErrorContent>(content);

                    result.ErrorCode = json.Error.code;
                    result.ErrorMsg = json.Error.message;
                    result.IsSuccess = false;
                };
            }

            catch (Exception ex) {
                result.ErrorCode = "exception";
                result.ErrorMsg = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Lists only folders under parentFolderId, or under the drive root when it is null or
        /// empty. With count 0 every page is read; with a positive count, $top is set and only the
        /// first page is read.
        /// </summary>
        public async static Task<GetDriveItemsResult> GetOneDriveFoldersAsync(string parentFolderId, int count, string token) {
            GetDriveItemsResult result = new GetDriveItemsResult();

            using HttpClient httpClient = new HttpClient();

            try {
                // determine which path to address (root or folder id)
                string parentUri = string.IsNullOrEmpty(parentFolderId) ?
                    "root/children" : $"items/{parentFolderId}/children";

                // add parameter for count when required
                string optionalCount = (count == 0) ? "$filter=folder%20ne%20null" : 
                        string.Format("$top={0}&$filter=folder%20ne%20null",count);

                string uri = $"https://graph.microsoft.com/v1.0/me/drive/{parentUri}?{optionalCount}";

                // Without a count, the pages that follow (NextLink) are read as well.
                OneDriveItemsContent contentClass;
                // Each pass appends one page's folders to result.Folders. The loop stops at a page
                // without values or without a nextLink.
                do {
                    var request = new HttpRequestMessage(HttpMethod.Get,uri );
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    using var response = await httpClient.SendAsync(request);

                    string content = await response.Content.ReadAsStringAsync();

                    contentClass = JsonConvert.DeserializeObject<OneDriveItemsContent>(content);

                    // A body counts as a page when its value array is present, as an error when an
                    // error object is present, and as unexpected otherwise. The HTTP status is not
                    // consulted.
                    if (contentClass.Values != null) {

                        foreach (var item in contentClass.Values) {
                            result.Folders.Add(new OneDriveItem { ItemID = item.id, Name = item.name, IsFolder = true });
                        }

                    } else if (contentClass.Error != null) {
                        result.ErrorCode = contentClass.Error.code;
                        result.ErrorMsg = contentClass.Error.message;
                    }
                    else {
                        result.ErrorCode = "unexpectedError";
                        result.ErrorMsg = "Unexpected error";
                    }
                    uri = contentClass.NextLink;
                } while (count == 0 && contentClass.Values != null && uri != null);

                // IsSuccess reflects only the last page read. An error on page two makes the call
                // fail, even though page one's folders remain in Folders.
                result.IsSuccess = contentClass.Values != null;
            }
            catch (Exception ex) {
                // Network failures, malformed JSON, and an empty body (which deserializes to null)
                // end up here with ErrorCode "exception".
                result.ErrorCode = "exception";
                result.ErrorMsg = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Folders starts as an empty list, so a failed call still returns a list object.
        /// </summary>
        public class GetDriveItemsResult {
            public bool IsSuccess { get; set; }
            public string ErrorCode { get; set; }
            public string ErrorMsg { get; set; }
            public List<OneDriveItem> Folders { get; set; } = new List<OneDriveItem>();
        }

        public class GetDriveItemResult {
            public OneDriveItem Item { get; set; }
            public bool IsSuccess { get; set; }
            public string ErrorCode { get; set; }
            public string ErrorMsg { get; set; }
        }

        /// <summary>
        /// The lower-case property names match Graph's id and name JSON fields directly.
        /// </summary>
        public class OneDriveItemContent {
            public string id { get; set; }
            public string name { get; set; }
        }

        public class OneDriveError {
            public string code { get; set; }
            public string message { get; set; }
        }

        public class OneDriveErrorContent {
            [JsonProperty("error")] public OneDriveError Error { get; set; }
        }

        /// <summary>
        /// JsonProperty maps the OData annotation names, which are not valid C# identifiers, onto
        /// properties. The same class reads both a page of values and an error body.
        /// </summary>
        public class OneDriveItemsContent {
            [JsonProperty("@odata.nextLink")] public string NextLink { get; set; }
            [JsonProperty("@odata.context")] public string Context { get; set; }
            [JsonProperty("@odata.count")] public int Count { get; set; }
            [JsonProperty("value")] public List<OneDriveItemContent> Values { get; set; }
            [JsonProperty("error")] public OneDriveError Error { get; set; }
        }

    }
}
