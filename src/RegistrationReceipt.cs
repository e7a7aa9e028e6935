/*
 * Holds the fields of a registration token that passed verification: the raw token, request id,
 * signing time and consent version. Instances are created only inside this assembly and are
 * read-only from outside their class.
 */
using System;
using System.Security.Cryptography;

namespace ScreenBlur {
    public sealed class RegistrationReceipt {
        public string Token { get; private set; }
        public string RequestId { get; private set; }
        public DateTime IssuedAtUtc { get; private set; }
        public string ConsentVersion { get; private set; }

        internal RegistrationReceipt(string token, string requestId,
            DateTime issuedAtUtc, string consentVersion) {
            Token = token;
            RequestId = requestId;
            IssuedAtUtc = issuedAtUtc;
            ConsentVersion = consentVersion;
        }
    }
}
