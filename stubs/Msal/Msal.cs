// Stand-in for Microsoft.Identity.Client (MSAL): Microsoft's sign-in service, with its web sign-in
// window and identity servers, is not rebuilt here. Only the members the helper calls exist.
// - Interactive sign-in signs in the account named by the environment variable
//   SYNCFOLDER_MSAL_ACCOUNT; without it, it fails as a sign-in the user cancelled.
// - The access token it issues is "<account>.<HMAC-SHA256 of the account>" keyed with the
//   environment variable SYNCFOLDER_MSAL_TOKEN_KEY, which the Graph replacement server checks.
// - Signed-in accounts live in the user token cache, which the app serializes through its
//   before/after-access callbacks (MSAL v3 form: JSON), so silent sign-in finds them later.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Identity.Client
{
    public enum LogLevel { Always = -1, Error = 0, Warning = 1, Info = 2, Verbose = 3 }

    public delegate void LogCallback(LogLevel level, string message, bool containsPii);

    public delegate void TokenCacheCallback(TokenCacheNotificationArgs args);

    public class MsalException : Exception
    {
        public MsalException(string errorCode, string errorMessage) : base(errorMessage) { ErrorCode = errorCode; }

        public string ErrorCode { get; }
    }

    public class MsalClientException : MsalException
    {
        public MsalClientException(string errorCode, string errorMessage) : base(errorCode, errorMessage) { }
    }

    public class MsalUiRequiredException : MsalException
    {
        public MsalUiRequiredException(string errorCode, string errorMessage) : base(errorCode, errorMessage) { }
    }

    public interface IAccount
    {
        string Username { get; }
    }

    public sealed class AuthenticationResult
    {
        internal AuthenticationResult(IAccount account, string accessToken)
        {
            Account = account;
            AccessToken = accessToken;
        }

        public IAccount Account { get; }
        public string AccessToken { get; }
    }

    public sealed class TokenCacheNotificationArgs
    {
        internal TokenCacheNotificationArgs(ITokenCache tokenCache, bool hasStateChanged)
        {
            TokenCache = tokenCache;
            HasStateChanged = hasStateChanged;
        }

        public ITokenCache TokenCache { get; }
        public bool HasStateChanged { get; }
    }

    public interface ITokenCache
    {
        void SetBeforeAccess(TokenCacheCallback beforeAccess);
        void SetAfterAccess(TokenCacheCallback afterAccess);
        void DeserializeMsalV3(byte[] msalV3State, bool shouldClearExistingCache = false);
        byte[] SerializeMsalV3();
    }

    public interface IPublicClientApplication
    {
        ITokenCache UserTokenCache { get; }
        Task<IEnumerable<IAccount>> GetAccountsAsync();
        AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account);
        AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes);
        Task RemoveAsync(IAccount account);
    }

    public sealed class AcquireTokenSilentParameterBuilder
    {
        private readonly Func<Task<AuthenticationResult>> _execute;

        internal AcquireTokenSilentParameterBuilder(Func<Task<AuthenticationResult>> execute) { _execute = execute; }

        public Task<AuthenticationResult> ExecuteAsync() => _execute();
    }

    public sealed class AcquireTokenInteractiveParameterBuilder
    {
        private readonly Func<Task<AuthenticationResult>> _execute;

        internal AcquireTokenInteractiveParameterBuilder(Func<Task<AuthenticationResult>> execute) { _execute = execute; }

        public Task<AuthenticationResult> ExecuteAsync() => _execute();
    }

    public sealed class PublicClientApplicationBuilder
    {
        private PublicClientApplicationBuilder() { }

        /// <summary>
        /// The client id is ignored here, as are the authority and redirect URI below, so every app
        /// built is the same; MSAL uses them to pick the sign-in server and identify the app.
        /// </summary>
        public static PublicClientApplicationBuilder Create(string clientId) => new PublicClientApplicationBuilder();

        public PublicClientApplicationBuilder WithAuthority(string authorityUri, bool validateAuthority = true) => this;

        public PublicClientApplicationBuilder WithRedirectUri(string redirectUri) => this;

        /// <summary>
        /// The logging callback is kept nowhere and never called, unlike MSAL, which passes it its
        /// log messages at the chosen level.
        /// </summary>
        public PublicClientApplicationBuilder WithLogging(LogCallback loggingCallback, LogLevel? logLevel = null, bool? enablePiiLogging = null, bool? enableDefaultPlatformLogging = null) => this;

        public IPublicClientApplication Build() => new PublicClientApplication();
    }

    internal sealed class Account : IAccount
    {
        public Account(string username) { Username = username; }

        public string Username { get; }
    }

    internal sealed class TokenCache : ITokenCache
    {
        private TokenCacheCallback _beforeAccess;
        private TokenCacheCallback _afterAccess;

        internal List<string> Accounts { get; } = new List<string>();

        public void SetBeforeAccess(TokenCacheCallback beforeAccess) { _beforeAccess = beforeAccess; }

        public void SetAfterAccess(TokenCacheCallback afterAccess) { _afterAccess = afterAccess; }

        public void DeserializeMsalV3(byte[] msalV3State, bool shouldClearExistingCache = false)
        {
            // The cache is always cleared first, whatever shouldClearExistingCache says, unlike
            // MSAL, which merges the state into the existing cache when it is false.
            Accounts.Clear();
            if (msalV3State != null && msalV3State.Length != 0)
                Accounts.AddRange(JObject.Parse(Encoding.UTF8.GetString(msalV3State))["Account"].Select(a => (string)a["username"]));
        }

        public byte[] SerializeMsalV3()
        {
            // The state holds only an array of usernames, with none of the tokens MSAL keeps in
            // its cache.
            return Encoding.UTF8.GetBytes(new JObject { ["Account"] = new JArray(Accounts.Select(a => new JObject { ["username"] = a })) }.ToString());
        }

        /// <summary>Runs one cache access between the app's callbacks, as MSAL does.</summary>
        internal T Access<T>(Func<bool> change, Func<T> result)
        {
            _beforeAccess?.Invoke(new TokenCacheNotificationArgs(this, false));
            var changed = change();
            _afterAccess?.Invoke(new TokenCacheNotificationArgs(this, changed));
            return result();
        }
    }

    internal sealed class PublicClientApplication : IPublicClientApplication
    {
        private readonly TokenCache _cache = new TokenCache();

        public ITokenCache UserTokenCache => _cache;

        public Task<IEnumerable<IAccount>> GetAccountsAsync()
        {
            return Task.FromResult(_cache.Access(() => false, () => _cache.Accounts.Select(a => (IAccount)new Account(a)).ToList().AsEnumerable()));
        }

        public AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account)
        {
            // Only the username is matched and the scopes are ignored; a null account fails with a
            // NullReferenceException rather than MSAL's MsalUiRequiredException with code
            // user_null.
            return new AcquireTokenSilentParameterBuilder(() => Task.FromResult(_cache.Access(() => false, () =>
                _cache.Accounts.Contains(account.Username) ? Issue(account.Username)
                    : throw new MsalUiRequiredException("user_null", "The account is not in the token cache"))));
        }

        public AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes)
        {
            return new AcquireTokenInteractiveParameterBuilder(() =>
            {
                var username = Environment.GetEnvironmentVariable("SYNCFOLDER_MSAL_ACCOUNT");
                if (string.IsNullOrEmpty(username))
                    throw new MsalClientException("authentication_canceled", "User canceled authentication");
                return Task.FromResult(_cache.Access(() =>
                {
                    if (_cache.Accounts.Contains(username))
                        return false;
                    _cache.Accounts.Add(username);
                    return true;
                }, () => Issue(username)));
            });
        }

        public Task RemoveAsync(IAccount account)
        {
            return Task.FromResult(_cache.Access(() => _cache.Accounts.Remove(account.Username), () => 0));
        }

        private static AuthenticationResult Issue(string username)
        {
            var key = Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("SYNCFOLDER_MSAL_TOKEN_KEY") ?? "");
            using (var hmac = new HMACSHA256(key))
            {
                var signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(username))).Replace("-", "");
                return new AuthenticationResult(new Account(username), username + "." + signature);
            }
        }
    }
}
