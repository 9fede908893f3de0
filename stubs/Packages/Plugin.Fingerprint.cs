// Stand-in for the Plugin.Fingerprint package (not served here): this machine has no biometric
// sensor, so it always reports none and never authenticates.
namespace Plugin.Fingerprint.Abstractions
{
    public enum FingerprintAvailability { Available, NoImplementation, NoApi, NoPermission, NoSensor, NoFingerprint, Unknown, Denied }

    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }
        public string Reason { get; }
        public bool AllowAlternativeAuthentication { get; set; }
        public string? CancelTitle { get; set; }
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated { get; init; }
    }

    public interface IFingerprint
    {
        Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false);
        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration config);
    }
}

namespace Plugin.Fingerprint
{
    using Plugin.Fingerprint.Abstractions;

    public static class CrossFingerprint
    {
        public static IFingerprint Current { get; } = new NoSensor();

        private sealed class NoSensor : IFingerprint
        {
            public Task<FingerprintAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false)
                => Task.FromResult(FingerprintAvailability.NoSensor);

            /// <summary>
            /// The config, including AllowAlternativeAuthentication, is ignored, so no PIN or
            /// pattern fallback is offered either; the real plugin can fall back to the device
            /// credential when that flag is set.
            /// </summary>
            public Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration config)
                => Task.FromResult(new FingerprintAuthenticationResult { Authenticated = false });
        }
    }
}
