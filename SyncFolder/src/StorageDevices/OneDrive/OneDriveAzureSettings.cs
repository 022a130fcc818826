/*
 * Static settings shared by OneDrive sign-in and Graph client creation: scopes, client id,
 * tenant-based authority and Graph endpoint.
 */
namespace SyncFolder.StorageDevices.OneDrive
{
    public class OneDriveAzureSettings
    {
        public static string[] cScopes = {
                "User.Read",
                "Files.ReadWrite.All",
                "Sites.ReadWrite.All",
                "Sites.Selected"
            };

        public static string cClientId = "YOUR_CLIENT_ID";
        public static string cTenant = "common";
        /// <summary>
        /// Static initializers run in textual order, so cTenant is set first; assigning cTenant
        /// later does not change cAuthority.
        /// </summary>
        public static string cAuthority = $"https://login.microsoftonline.com/{cTenant}";
        /// <summary>
        /// Microsoft Graph, unless the setting SYNCFOLDER_MSGRAPH_URL names another service.
        /// </summary>
        public static string cMSGraphURL = System.Environment.GetEnvironmentVariable("SYNCFOLDER_MSGRAPH_URL") ?? "https://graph.microsoft.com/v1.0/";
    }
}
