namespace SyncFolder.Services
{
    /// <summary>
    /// A saved login: the account and password stored in the settings under a resource name.
    /// </summary>
    public class UserCredential
    {
        public UserCredential(string resource, string userName, string password)
        {
            Resource = resource;
            UserName = userName;
            Password = password;
        }

        public string Resource { get; }
        public string UserName { get; }
        public string Password { get; }
    }
}
