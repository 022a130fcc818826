/*
 * Signs a user in to a Microsoft account through MSAL and builds a Microsoft Graph client that
 * sends the resulting access token as a bearer token. Callers reach it through the shared
 * Instance; each public method first builds the MSAL public client app if needed, with its token
 * cache persisted to a file. The authenticate methods then sign in either silently for a named
 * cached account or interactively, and wrap the token in a TokenProvider for a new
 * GraphServiceClient. The sign-in helpers catch every exception, fold it into an
 * AuthenticateRequestResult state and keep the error text in LastError.
 */
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions.Authentication;
using SyncFolder.Model;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Windows.Management.Core;

namespace SyncFolder.StorageDevices.OneDrive
{
    /// <summary>
    /// Wrapper for retrieving an Microsoft Graph service client
    /// </summary>
    public class OneDriveAuthenticationService
    {
        // The MSAL Public client app
        private IPublicClientApplication _clientApp;
        /// <summary>
        /// Last token result from either sign-in path, overwritten on each successful acquisition.
        /// </summary>
        private AuthenticationResult _authResult;

        /// <summary>
        /// Gets a Graph client from MSAL using the scopes provided
        /// </summary>
        public GraphServiceClient GraphClient { get; private set; }
        public IPublicClientApplication AuthProvider
        {
            get
            {
                return _clientApp;
            }
        }

        /// <summary>
        /// MSAL error code, or another exception's message, from the last failed sign-in; a later
        /// success does not clear it.
        /// </summary>
        public string LastError { get; private set; }

        private static OneDriveAuthenticationService sInstance;
        /// <summary>
        /// Created on first access and reused afterwards, so the MSAL app and its token cache are
        /// shared by every caller.
        /// </summary>
        public static OneDriveAuthenticationService Instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = new OneDriveAuthenticationService();
                }
                return sInstance;
            }
        }


        /// <summary>
        /// GraphClient is rebuilt whatever AuthState comes back, so callers should check the
        /// returned state before using it.
        /// </summary>
        public async Task<AuthenticateRequestResult> AuthenticateSilentAsync(string accountName)
        {
            if (_clientApp == null)
            {
                // Create MSAL PublicClient app
                CreateMSALAppClient();
            }

            // Sign the user in to their Microsoft Account
            var signInResult = await SignInUserSilentAsync(accountName);

            // The token is captured once, and the Graph client sends this same string on every
            // request; a fresh token needs another authenticate call, which replaces GraphClient.
            IAccessTokenProvider tokenProvider = new TokenProvider(signInResult.AccessToken);

            var authProvider = new BaseBearerTokenAuthenticationProvider(tokenProvider);

            // Create Graph Service Client auth
            GraphClient = new GraphServiceClient(authProvider, OneDriveAzureSettings.cMSGraphURL);

            return signInResult;
        }

        public async Task<AuthenticateRequestResult> AuthenticateInteractiveAsync()
        {
            if (_clientApp == null)
            {
                // Create MSAL PublicClient app
                CreateMSALAppClient();
            }

            // Sign the user in to their Microsoft Account
            var signInResult = await SignInUserInteractiveAsync();

            IAccessTokenProvider tokenProvider = new TokenProvider(signInResult.AccessToken);

            var authProvider = new BaseBearerTokenAuthenticationProvider(tokenProvider);

            // Create Graph Service Client auth
            GraphClient = new GraphServiceClient(authProvider, OneDriveAzureSettings.cMSGraphURL);

            return signInResult;
        }

        private async Task<AuthenticateRequestResult> SignInUserSilentAsync(string accountName)
        {
            // Null or empty name returns AuthenticationRequired without querying MSAL.
            if (string.IsNullOrEmpty(accountName))
            {
                return new AuthenticateRequestResult
                {
                    AuthState = AuthenticateRequestResult.SignInState.AuthenticationRequired
                };
            }

            try
            {
                // Searches the accounts in the token cache for an exact, case-sensitive Username
                // match; the first match wins.
                var account = (await _clientApp.GetAccountsAsync()).
                                FirstOrDefault(a => a.Username == accountName);

                // A name absent from the cache yields AccountNotRegistered, which is distinct from
                // AuthenticationRequired.
                if (account == null)
                {
                    return new AuthenticateRequestResult
                    {
                        AuthState = AuthenticateRequestResult.SignInState.AccountNotRegistered
                    };
                }

                // First try silent auth
                _authResult = await _clientApp.AcquireTokenSilent(
                        OneDriveAzureSettings.cScopes, account)
                    .ExecuteAsync();

                // AcquireTokenSilent serves the cached token or renews it without any user prompt;
                // reaching here means it succeeded.
                return new AuthenticateRequestResult
                {
                    AuthState = AuthenticateRequestResult.SignInState.Success,
                    AccountName = _authResult.Account.Username,
                    AccessToken = _authResult.AccessToken
                };
            }
            catch (MsalUiRequiredException msalUiRequiredEx)
            {
                // MsalUiRequiredException derives from MsalException, so this catch must come
                // first; it logs only and leaves LastError unchanged.
                ConditionalFileLogger.Log($"MsalUiRequiredException: {msalUiRequiredEx.Message}");
                // Token must be obtained interactively
                return new AuthenticateRequestResult
                {
                    AuthState = AuthenticateRequestResult.SignInState.AuthenticationRequired
                };

            }
            catch (MsalException msalEx)
            {
                LastError = msalEx.ErrorCode;
            }
            catch(Exception ex)
            {
                LastError = ex.Message;
            }

            // Reached only after one of the two general catches has set LastError.
            return new AuthenticateRequestResult
            {
                AuthState = AuthenticateRequestResult.SignInState.Error,
                ErrorMessage = LastError
            };
        }

        /// <summary>
        /// The result starts as Error, so any failure that is not a cancellation keeps that state.
        /// </summary>
        private async Task<AuthenticateRequestResult> SignInUserInteractiveAsync()
        {
            // Result structure for passing back to caller
            var result = new AuthenticateRequestResult
            {
                AuthState = AuthenticateRequestResult.SignInState.Error
            };

            try
            {
                _authResult = await _clientApp.AcquireTokenInteractive(
                        OneDriveAzureSettings.cScopes)
                    .ExecuteAsync();

                result.AuthState = AuthenticateRequestResult.SignInState.Success;
                result.AccountName = _authResult.Account.Username;
                result.AccessToken = _authResult.AccessToken;
            }
            catch (MsalException msalEx)
            {
                LastError = msalEx.ErrorCode;

                // Only this error code maps to Canceled; ErrorMessage is filled in either case.
                if (msalEx.ErrorCode == "authentication_canceled")
                {
                    result.AuthState = AuthenticateRequestResult.SignInState.Canceled;
                }

                result.ErrorMessage = LastError;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                result.ErrorMessage = LastError;
            }

            return result;
        }

        /// <summary>
        /// Returns false when no cached account matches the name; otherwise removes it and returns
        /// true.
        /// </summary>
        public async Task<bool> RemoveAccountAsync(string accountName)
        {
            if (_clientApp == null)
            {
                // Create MSAL PublicClient app
                CreateMSALAppClient();
            }

            var account = (await _clientApp.GetAccountsAsync()
                            .ConfigureAwait(false)).
                            FirstOrDefault(a => a.Username == accountName);

            if (account == null)
            {
                return false;
            }

            // After removal, a silent sign-in for the same name returns AccountNotRegistered.
            await _clientApp.RemoveAsync(account)
                .ConfigureAwait(false);

            return true;
        }


        private void CreateMSALAppClient()
        {
            // Authority validation is on, and MSAL logs warnings and above to the file logger
            // without personal data.
            _clientApp = PublicClientApplicationBuilder.Create(OneDriveAzureSettings.cClientId)
                .WithAuthority(OneDriveAzureSettings.cAuthority, true)
                .WithRedirectUri("http://localhost")
                .WithLogging((LogLevel level, string message, bool containsPii) =>
                {
                    ConditionalFileLogger.Log($"MSAL: {level} {message} ");
                }, LogLevel.Warning, enablePiiLogging: false, enableDefaultPlatformLogging: true)
                .Build();

            var storageFolder = ApplicationDataManager.CreateForPackageFamily(Windows.ApplicationModel.Package.Current.Id.FamilyName).LocalFolder;
            // Cache serialization is hooked right after Build, before any account lookup or token
            // call, so cached accounts from earlier runs are visible to the first query.
            TokenCacheHelper.EnableSerialization(_clientApp.UserTokenCache, $"{storageFolder.Path}\\msalcache.bin3");

        }

        /// <summary>
        /// Hands back the same fixed token for every URI, ignoring the extra context and the
        /// cancellation token.
        /// </summary>
        public class TokenProvider : IAccessTokenProvider
        {
            private string _token;

            public AllowedHostsValidator AllowedHostsValidator { get; }

            public TokenProvider(string token)
            {
                _token = token;
            }

            public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
            {
                return Task.FromResult(_token);
            }
        }
    }
}
