/*
 * Carries the outcome of a sign-in attempt as a SignInState value, together with the account name,
 * access token, a numeric error code and an error message. All members are plain settable
 * properties with no logic.
 */
namespace SyncFolder.Model {
    public class AuthenticateRequestResult {
        public enum SignInState {
            Success,
            Canceled,
            AccountNotRegistered,
            AuthenticationRequired,
            AuthenticationOngoing,
            CertificateError,
            HostKeyError,
            TLSSecurityNotSupported,
            CouldNotAuthenticate,
            ServiceNotAvailable,
            Error,
        }

        public SignInState AuthState { get; set; }
        public string AccountName { get; set; }
        public string AccessToken { get; set; }

        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
