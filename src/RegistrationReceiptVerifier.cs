/*
 * Checks registration tokens shaped as sb1.keyId.payload.signature against a fixed set of RSA-2048
 * public keys and turns a valid one into a RegistrationReceipt. Verify first checks shape and
 * sizes, then picks the trusted key by its id. It then checks a SHA-256 RSA signature over the
 * first three segments, and only after that reads the payload and checks its six fields. Every
 * expected failure surfaces as the same InvalidDataException. The clock is injected so the
 * future-time check can be controlled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ScreenBlur {
    public interface IRegistrationReceiptVerifier {
        RegistrationReceipt Verify(string token, string expectedRequestId);
    }

    public sealed class RegistrationReceiptVerifier : IRegistrationReceiptVerifier {
        public const int MaximumTokenCharacters = 2048;
        public const int MaximumPayloadBytes = 1024;
        public const string Purpose = "screen-blur-registration";
        public const string Audience = "screen-blur-windows";

        // Public RSA components only. No private signing material belongs here.
        private readonly Dictionary<string, RSAParameters> trustedKeys;
        private readonly Func<DateTime> utcNow;

        /// <summary>
        /// Builds the verifier around one built-in public key, which passes through the same
        /// constructor checks as any supplied key.
        /// </summary>
        public static RegistrationReceiptVerifier CreateProduction() {
            var keys = new Dictionary<string, RSAParameters>();
            keys.Add("da-screen-blur-20261003", new RSAParameters {
                Modulus = Convert.FromBase64String("mcUnby0Yhla0/RsRBMXpzIi+GxbUWnSTFY/ySu7oYduKeDE1ySKMQWEMGvag3BwTMu+C+B018o2/+zyVqTqhYXMrFNnClUCTQHR9+ZOztJ/hYk/9kUq15NZynFT5EMPjUyW+NN2BLdWuSpHvnj4VWP0dQ4jubbmPcbmUm7+tuxMvf87F90b/hZto5QQL+eWbtRa7e2nQGBSTtyPR/m5lfZtDZtC0CYJWwFvNQeoO0aYXLxPMWnvkxTUQn+fy5/DTHk9MstWaIS064KH23v0Dq3vtDzrcMVc8k/ms2a0a/nQhSuf9xb+sKpuaWgpaNPapEp/IjillgCOvvVIaDGyw0w=="),
                Exponent = new byte[] { 1, 0, 1 }
            });
            return new RegistrationReceiptVerifier(keys);
        }

        public RegistrationReceiptVerifier(IDictionary<string, RSAParameters> keys)
            : this(keys, () => DateTime.UtcNow) {
        }

        public RegistrationReceiptVerifier(IDictionary<string, RSAParameters> keys,
            Func<DateTime> utcNow) {
            if (keys == null) throw new ArgumentNullException("keys");
            if (utcNow == null) throw new ArgumentNullException("utcNow");
            // Every key must have an id that ValidKeyId accepts, a 256-byte modulus, exponent
            // 65537 and no private components, or construction throws. Only the cloned modulus and
            // exponent are stored, under ordinal ids, so later changes to the caller's arrays do
            // not change which keys are trusted.
            trustedKeys = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, RSAParameters> entry in keys) {
                if (!ValidKeyId(entry.Key) || entry.Value.Modulus == null
                    || entry.Value.Modulus.Length != 256
                    || entry.Value.Exponent == null || entry.Value.Exponent.Length != 3
                    || entry.Value.Exponent[0] != 1 || entry.Value.Exponent[1] != 0
                    || entry.Value.Exponent[2] != 1
                    || entry.Value.D != null || entry.Value.P != null
                    || entry.Value.Q != null || entry.Value.DP != null
                    || entry.Value.DQ != null || entry.Value.InverseQ != null) {
                    throw new ArgumentException(
                        "Only named RSA-2048 public keys may be trusted.", "keys");
                }
                trustedKeys.Add(entry.Key, new RSAParameters {
                    Modulus = (byte[])entry.Value.Modulus.Clone(),
                    Exponent = (byte[])entry.Value.Exponent.Clone()
                });
            }
            this.utcNow = utcNow;
        }

        public RegistrationReceipt Verify(string token, string expectedRequestId) {
            try {
                var segments = TokenSegments(token);
                RSAParameters parameters;
                // The key id segment selects the key, and an unknown id fails before any payload
                // decoding.
                if (!trustedKeys.TryGetValue(segments[1], out parameters)) throw InvalidReceipt();
                var payloadBytes = DecodeBase64Url(segments[2], MaximumPayloadBytes);
                // Decoding caps the signature at 256 bytes, and the next check rejects shorter
                // ones, matching a 2048-bit modulus.
                var signature = DecodeBase64Url(segments[3], 256);
                if (signature.Length != 256) throw InvalidReceipt();
                // The signature covers exactly the three token segments, including
                // the unpadded Base64URL encodings as received on the wire.
                var signed = Encoding.ASCII.GetBytes(
                    segments[0] + "." + segments[1] + "." + segments[2]);
                // VerifyData hashes the signed bytes with SHA-256 and checks a PKCS#1 v1.5
                // signature. The key is not persisted in the provider, so it exists only for this
                // call.
                using (var rsa = new RSACryptoServiceProvider()) {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(parameters);
                    if (rsa.KeySize != MaximumTokenCharacters
                        || !rsa.VerifyData(signed,
                            CryptoConfig.MapNameToOID("SHA256"), signature)) {
                        throw InvalidReceipt();
                    }
                }
                // Parse and validate structure only after the signature verifies.
                var payload = SignupJson.Read(payloadBytes, MaximumPayloadBytes);
                object version; object purpose; object audience; object requestValue;
                object issuedValue; object consent;
                Guid requestId;
                DateTime signedAt;
                // Exactly six fields are allowed, so any extra field fails. schemaVersion must
                // read as the integer 1. The request id must be a non-empty hyphenated GUID whose
                // lowercase formatting equals the text, so an uppercase copy of a valid id fails,
                // and it must equal expectedRequestId unless that is null. The issue time must use
                // the exact second-precision Z format, fall after a fixed lower bound and be at
                // most five minutes ahead of the injected clock.
                if (payload.Count != 6
                    || !payload.TryGetValue("schemaVersion", out version)
                    || !(version is int) || (int)version != 1
                    || !payload.TryGetValue("purpose", out purpose)
                    || !(purpose is string) || (string)purpose != Purpose
                    || !payload.TryGetValue("audience", out audience)
                    || !(audience is string) || (string)audience != Audience
                    || !payload.TryGetValue("requestId", out requestValue)
                    || !(requestValue is string) || !Guid.TryParseExact(
                        (string)requestValue, "D", out requestId) || requestId == Guid.Empty
                    || requestId.ToString("D") != (string)requestValue
                    || (expectedRequestId != null && (string)requestValue != expectedRequestId)
                    || !payload.TryGetValue("issuedAtUtc", out issuedValue)
                    || !(issuedValue is string) || !DateTime.TryParseExact(
                        (string)issuedValue, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out signedAt) || signedAt < new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                    || signedAt > utcNow().ToUniversalTime().AddMinutes(5)
                    || !payload.TryGetValue("consentVersion", out consent)
                    || !(consent is string) || (string)consent != "screen-blur-registration-2026-10-03") {
                    throw InvalidReceipt();
                }
                return new RegistrationReceipt(token, (string)requestValue, signedAt,
                    (string)consent);
            } catch (Exception exception) {
                // Expected parsing, decoding and cryptographic failures collapse into one message,
                // so callers cannot tell which check failed. Any other exception propagates
                // unchanged.
                if (exception is ArgumentException || exception is InvalidDataException
                    || exception is FormatException || exception is CryptographicException
                    || exception is System.Security.SecurityException) {
                    throw InvalidReceipt();
                }
                throw;
            }
        }

        /// <summary>
        /// Checks only the outer shape, the payload size and the signature length. No key lookup,
        /// signature check or payload parsing happens here.
        /// </summary>
        internal static void ValidateTokenShape(string token) {
            var segments = TokenSegments(token);
            DecodeBase64Url(segments[2], MaximumPayloadBytes);
            if (DecodeBase64Url(segments[3], 256).Length != 256) throw InvalidReceipt();
        }

        private static string[] TokenSegments(string token) {
            // A null or empty token, or one over 2048 characters, is rejected before splitting.
            if (string.IsNullOrEmpty(token) || token.Length > MaximumTokenCharacters) {
                throw InvalidReceipt();
            }
            var segments = token.Split('.');
            // A dot inside any segment changes the part count from four and fails.
            if (segments.Length != 4 || segments[0] != "sb1" || !ValidKeyId(segments[1])) {
                throw InvalidReceipt();
            }
            return segments;
        }

        private static bool ValidKeyId(string value) {
            // Ids are 1 to 32 characters of lowercase letters, digits and hyphens, and they may
            // not start with a hyphen.
            if (string.IsNullOrEmpty(value) || value.Length > 32
                || (value[0] < 'a' || value[0] > 'z') && (value[0] < '0' || value[0] > '9')) {
                return false;
            }
            foreach (var character in value) {
                if ((character < 'a' || character > 'z') && (character < '0' || character > '9')
                    && character != '-') {
                    return false;
                }
            }
            return true;
        }

        private static byte[] DecodeBase64Url(string value, int limit) {
            // (limit * 4 + 2) / 3 is the longest unpadded encoding of limit bytes: 256 bytes give
            // (1024 + 2) / 3 = 342 characters. A length with remainder 1 modulo 4 can never come
            // from whole bytes.
            if (string.IsNullOrEmpty(value) || value.Length > (limit * 4 + 2) / 3) {
                throw InvalidReceipt();
            }
            if (value.Length % 4 == 1) throw InvalidReceipt();
            foreach (var character in value) {
                if ((character < 'a' || character > 'z') && (character < 'A' || character > 'Z')
                    && (character < '0' || character > '9') && character != '-'
                    && character != '_') {
                    throw InvalidReceipt();
                }
            }
            // Maps back to the standard alphabet and restores padding: 342 characters round up to
            // 344 with two '=' characters.
            var padded = value.Replace('-', '+').Replace('_', '/');
            padded = padded.PadRight((value.Length + 3) / 4 * 4, '=');
            var decoded = Convert.FromBase64String(padded);
            // Re-encoding and comparing rejects any text that decodes but is not the canonical
            // encoding. Each byte sequence then has exactly one accepted text, which matters
            // because the signature covers the text as received.
            if (decoded.Length > limit
                || Convert.ToBase64String(decoded).TrimEnd('=').Replace('+', '-')
                    .Replace('/', '_') != value) {
                throw InvalidReceipt();
            }
            return decoded;
        }

        /// <summary>
        /// Every failure path builds a fresh exception with this one message.
        /// </summary>
        private static InvalidDataException InvalidReceipt() {
            return new InvalidDataException("Registration could not be verified. Register again to use Screen Blur.");
        }
    }
}
