/*
 * Registers an email address with a remote service through a pluggable transport, and accepts it
 * only when a strictly checked JSON reply echoes the request. Prepare normalizes the address and
 * keeps the previous submission's request id when nothing changed. SubmitAsync serializes the
 * submission, races the transport against a wall-clock timer and the caller's token, then maps the
 * status code and the validated body to a SignupResult. SignupJson pre-scans the reply for a flat
 * object of unique keys before JavaScriptSerializer reads it. Caller cancellation surfaces as
 * OperationCanceledException, while handled failures become a SignupResult with a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ScreenBlur
{
    /// <summary>
    /// Holds only a transport and a timeout, so one instance can serve several SubmitAsync calls;
    /// each call builds its own deadline, timer and interruption signal.
    /// </summary>
    public sealed class SignupClient
    {
        /// <summary>
        /// Sent with every request and required back unchanged in the reply's consentVersion field;
        /// any other string is rejected.
        /// </summary>
        public const string ConsentVersion = "screen-blur-registration-2026-10-03";
        /// <summary>
        /// Caps the reply body in bytes before parsing and is also passed to SignupJson as its size
        /// limit and serializer MaxJsonLength.
        /// </summary>
        public const int MaximumResponseBytes = 4096;
        /// <summary>
        /// Used whenever the timer or deadline wins, since by then the request may already have
        /// been sent.
        /// </summary>
        private const string TimeoutMessage = "Registration timed out. It may have reached Brightfield Software. Retry to confirm.";
        private readonly ISignupTransport transport;
        private readonly TimeSpan timeout;

        /// <summary>
        /// Defaults to a 12-second wall-clock limit.
        /// </summary>
        public SignupClient(ISignupTransport transport) : this(transport, TimeSpan.FromSeconds(12)) { }

        public SignupClient(ISignupTransport transport, TimeSpan timeout)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            // Accepts only timeouts in (0, 30] seconds; TimeSpan.Zero or 31 seconds throws.
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(30)) throw new ArgumentOutOfRangeException("timeout");
            this.transport = transport;
            this.timeout = timeout;
        }

        public static SignupSubmission Prepare(string email, bool marketing, SignupSubmission previous)
        {
            string normalized = NormalizeEmail(email);
            if (previous != null && previous.Email == normalized && previous.MarketingOptIn == marketing) return previous;
            return new SignupSubmission(normalized, marketing, Guid.NewGuid().ToString("D"));
        }

        /// <summary>
        /// Trims, then requires 3 to 254 printable ASCII characters, exactly one '@', a local part
        /// of 1 to 64 characters not ending in a dot, a dotted domain, no leading dot and no "..",
        /// and a MailAddress parse whose Address equals the input. Example: "a@b" passes the length
        /// check but fails for lacking a dot after '@'.
        /// </summary>
        public static string NormalizeEmail(string email)
        {
            string value = (email ?? "").Trim();
            if (value.Length < 3 || value.Length > 254) throw new ArgumentException("Enter a valid email address.");
            // Code 32 and below covers space and control characters; 127 and above covers DEL and
            // all non-ASCII.
            foreach (char c in value) if (c <= 32 || c >= 127) throw new ArgumentException("Enter a plain email address without spaces.");
            try
            {
                MailAddress address = new MailAddress(value);
                int at = value.LastIndexOf('@');
                if (address.Address != value || at < 1 || at > 64 || !value.Substring(at + 1).Contains(".") || value.IndexOf('@') != at || value.StartsWith(".", StringComparison.Ordinal) || value.Contains("..") || value[at - 1] == '.') throw new FormatException();
            }
            catch (FormatException) { throw new ArgumentException("Enter a valid email address."); }
            // Inputs differing only in case produce the same Email, which Prepare then treats as
            // unchanged.
            return value.ToLowerInvariant();
        }

        /// <summary>
        /// Only a 200 or 201 JSON reply that passes every field check yields Persisted true; the
        /// status codes 400, 409, 413 and 429 get their own messages.
        /// </summary>
        public async Task<SignupResult> SubmitAsync(SignupSubmission submission, CancellationToken cancellation)
        {
            if (submission == null) throw new ArgumentNullException("submission");
            cancellation.ThrowIfCancellationRequested();
            Dictionary<string,object> payload = new Dictionary<string,object>();
            payload.Add("email", submission.Email);
            payload.Add("appVersion", "0.4.1");
            payload.Add("marketingOptIn", submission.MarketingOptIn);
            payload.Add("consentVersion", ConsentVersion);
            payload.Add("requestId", submission.RequestId);
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
            // The transport sees this token; only InterruptTransport cancels it, and disposal is
            // shared with that path.
            CancellationTokenSource deadline = new CancellationTokenSource();
            CancellationToken deadlineToken = deadline.Token;
            Task<SignupHttpResponse> operation = null;
            Stopwatch wallClock = Stopwatch.StartNew();
            // Completed by the first of the timer or caller cancellation;
            // RunContinuationsAsynchronously keeps the awaiting code from resuming inline on the
            // timer or cancelling thread.
            TaskCompletionSource<bool> interrupted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The timer fires once; it and the caller registration both go through
            // InterruptTransport, so whichever fires first wins.
            using (Timer wallTimer = new Timer(delegate(object ignored) { InterruptTransport(interrupted, deadline); }, null, timeout, Timeout.InfiniteTimeSpan))
            using (cancellation.Register(delegate { InterruptTransport(interrupted, deadline); }))
            {
                // Handlers that use TransportFailure rethrow when the caller cancelled and report
                // a timeout when the deadline fired; the finally disposes deadline only if no
                // interrupt has taken ownership of it.
                try
                {
                    // Task.Run unwraps the returned task, so operation completes with the
                    // transport's own result; an already cancelled deadline stops the call before
                    // PostAsync runs.
                    operation = Task.Run(delegate { deadlineToken.ThrowIfCancellationRequested(); return transport.PostAsync(body, deadlineToken); });
                    // Attached before the race so a transport that faults after being abandoned
                    // still has its exception observed.
                    ObserveTransport(operation);
                    Task winner = await Task.WhenAny(operation, interrupted.Task).ConfigureAwait(false);
                    // Checked first so caller cancellation throws instead of being reported as a
                    // timeout.
                    cancellation.ThrowIfCancellationRequested();
                    if (winner != operation) return Failure(TimeoutMessage);
                    SignupHttpResponse response = await operation.ConfigureAwait(false);
                    cancellation.ThrowIfCancellationRequested();
                    // A reply that arrives at or after the timeout, or after an interruption, is
                    // still reported as a timeout, so late replies are never accepted.
                    if (interrupted.Task.IsCompleted || wallClock.Elapsed >= timeout) return Failure(TimeoutMessage);
                    deadlineToken.ThrowIfCancellationRequested();
                    if (response == null) return Failure("Registration could not be confirmed. Try again.");
                    if (response.StatusCode == 429) return Failure("Too many attempts. Please try again later.");
                    if (response.StatusCode == 400 || response.StatusCode == 413) return Failure("Registration was not accepted. Check your email and try again.");
                    if (response.StatusCode == 409) return Failure("This attempt could not be matched. Exit and reopen Screen Blur to start a new registration attempt.");
                    if (response.StatusCode != 200 && response.StatusCode != 201) return Failure("Registration is unavailable right now. Retry when you are connected to the internet.");
                    // The content type must equal application/json ignoring case; a value with
                    // parameters such as a charset does not match.
                    if (!string.Equals(response.ContentType, "application/json", StringComparison.OrdinalIgnoreCase) || response.Body == null || response.Body.Length > MaximumResponseBytes) return Failure("Registration could not be confirmed. Try again.");
                    Dictionary<string,object> result = SignupJson.Read(response.Body, MaximumResponseBytes);
                    object ok, persisted, receiptId, returnedConsent, token;
                    Guid parsedReceipt;
                    // Requires exactly five fields: ok and persisted both true, receiptId a
                    // nonempty D-format GUID equal to RequestId and to its own lowercase canonical
                    // form, consentVersion equal to ConsentVersion, and registrationToken a
                    // string. Example: an uppercase receipt parses as a GUID but fails the
                    // canonical comparison.
                    if (result.Count != 5 || !result.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok || !result.TryGetValue("persisted", out persisted) || !(persisted is bool) || !(bool)persisted || !result.TryGetValue("receiptId", out receiptId) || !(receiptId is string) || !Guid.TryParseExact((string)receiptId, "D", out parsedReceipt) || parsedReceipt == Guid.Empty ||
                        !string.Equals((string)receiptId, submission.RequestId, StringComparison.Ordinal) || !string.Equals(parsedReceipt.ToString("D"), (string)receiptId, StringComparison.Ordinal) || !result.TryGetValue("consentVersion", out returnedConsent) || !(returnedConsent is string) || (string)returnedConsent != ConsentVersion || !result.TryGetValue("registrationToken", out token) || !(token is string))
                        return Failure("Registration could not be confirmed. Try again.");
                    // An ArgumentException or InvalidOperationException from this check is turned
                    // into a failure result by the handlers below.
                    RegistrationReceiptVerifier.ValidateTokenShape((string)token);
                    return new SignupResult(true, parsedReceipt.ToString("D"), (string)token, "Your email was saved with Brightfield Software.");
                }
                catch (OperationCanceledException) { return TransportFailure(deadlineToken, cancellation, "Registration was interrupted. You can retry."); }
                catch (HttpRequestException) { return TransportFailure(deadlineToken, cancellation, "Could not connect. Registration needs an internet connection."); }
                catch (IOException) { return TransportFailure(deadlineToken, cancellation, "Registration could not be confirmed. You can retry."); }
                catch (InvalidDataException) { return Failure("Registration could not be confirmed. You can retry."); }
                catch (ArgumentException) { return Failure("Registration could not be confirmed. You can retry."); }
                catch (InvalidOperationException) { return TransportFailure(deadlineToken, cancellation, "Registration could not be confirmed. You can retry."); }
                finally { if (!interrupted.Task.IsCompleted) deadline.Dispose(); }
            }
        }

        /// <summary>
        /// Failure results carry no receipt or token.
        /// </summary>
        private static SignupResult Failure(string message) { return new SignupResult(false, null, null, message); }

        /// <summary>
        /// Reading Exception marks a faulted task as observed, so an operation left running after a
        /// timeout does not raise an unobserved task exception.
        /// </summary>
        private static void ObserveTransport(Task<SignupHttpResponse> operation)
        {
            operation.ContinueWith(delegate(Task<SignupHttpResponse> finished)
            {
                if (finished.IsFaulted) GC.KeepAlive(finished.Exception);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// TrySetResult lets only the first of timer or cancellation proceed; Cancel runs on the
        /// thread pool so transport callbacks do not run on the timer thread or inside the caller's
        /// Cancel. ObjectDisposedException covers SubmitAsync's finally having disposed deadline
        /// already, and AggregateException covers throwing callbacks.
        /// </summary>
        private static void InterruptTransport(TaskCompletionSource<bool> interrupted, CancellationTokenSource deadline)
        {
            if (!interrupted.TrySetResult(true)) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { try { deadline.Cancel(); } catch (ObjectDisposedException) { } catch (AggregateException) { } }
                finally { deadline.Dispose(); }
            });
        }

        /// <summary>
        /// Example: a transport that throws OperationCanceledException after the deadline fired
        /// yields TimeoutMessage; if the caller cancelled, the exception is rethrown instead.
        /// </summary>
        private static SignupResult TransportFailure(CancellationToken deadline, CancellationToken caller, string message)
        {
            caller.ThrowIfCancellationRequested();
            return Failure(deadline.IsCancellationRequested ? TimeoutMessage : message);
        }
    }

    /// <summary>
    /// Accepts only one flat object, checked by a hand-written scan before deserializing.
    /// </summary>
    internal static class SignupJson
    {
        /// <summary>
        /// "{}" passes here and is left for the caller's field count to reject; RecursionLimit 3
        /// bounds the final deserialize further.
        /// </summary>
        internal static Dictionary<string,object> Read(byte[] bytes, int limit)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > limit) throw new InvalidDataException("Invalid signup record size.");
            // The throwing decoder turns invalid UTF-8 into DecoderFallbackException, an
            // ArgumentException, which SubmitAsync maps to a failure.
            string json = new UTF8Encoding(false, true).GetString(bytes);
            int position = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = limit, RecursionLimit = 3 };
            Space(json, ref position);
            Need(json, ref position, '{');
            Space(json, ref position);
            if (position < json.Length && json[position] == '}') position++;
            else for (;;)
            {
                string key = StringToken(json, ref position);
                string decoded = serializer.Deserialize<string>(key);
                if (!seen.Add(decoded)) throw new InvalidDataException("Duplicate signup field.");
                Space(json, ref position);
                Need(json, ref position, ':');
                Space(json, ref position);
                // String values are only checked for termination and control characters here;
                // their escapes are validated by the final deserialize.
                if (position < json.Length && json[position] == '"') { StringToken(json, ref position); }
                else
                {
                    int start = position;
                    while (position < json.Length && json[position] != ',' && json[position] != '}' && !char.IsWhiteSpace(json[position])) position++;
                    string scalar = json.Substring(start, position - start);
                    int integer;
                    if (scalar != "true" && scalar != "false" && !int.TryParse(scalar, NumberStyles.None, CultureInfo.InvariantCulture, out integer)) throw new InvalidDataException("Unsupported signup field value.");
                }
                Space(json, ref position);
                if (position < json.Length && json[position] == '}') { position++; break; }
                Need(json, ref position, ',');
                Space(json, ref position);
            }
            Space(json, ref position);
            // Anything but whitespace after the closing brace, including a second object, is
            // refused.
            if (position != json.Length) throw new InvalidDataException("Trailing signup record data.");
            Dictionary<string,object> result = serializer.DeserializeObject(json) as Dictionary<string,object>;
            if (result == null) throw new InvalidDataException("Invalid signup record.");
            return result;
        }

        /// <summary>
        /// Skips only the four JSON whitespace characters; a byte-order mark or other Unicode space
        /// stays and fails the next Need.
        /// </summary>
        private static void Space(string json, ref int position)
        {
            while (position < json.Length && (json[position] == ' ' || json[position] == '\n' || json[position] == '\r' || json[position] == '\t')) position++;
        }

        /// <summary>
        /// Advances past the character even on a mismatch, but the exception ends the parse.
        /// </summary>
        private static void Need(string json, ref int position, char value)
        {
            if (position >= json.Length || json[position++] != value) throw new InvalidDataException("Invalid signup record syntax.");
        }

        /// <summary>
        /// Returns the raw token with both quotes so the serializer can unescape it; a backslash
        /// skips the next character so an escaped quote does not end the string.
        /// </summary>
        private static string StringToken(string json, ref int position)
        {
            int start = position;
            Need(json, ref position, '"');
            while (position < json.Length)
            {
                char c = json[position++];
                if (c == '"') return json.Substring(start, position - start);
                if (c < 32) throw new InvalidDataException("Invalid signup string.");
                if (c == '\\')
                {
                    if (position >= json.Length) break;
                    position++;
                }
            }
            throw new InvalidDataException("Unterminated signup string.");
        }
    }

    /// <summary>
    /// Receives the UTF-8 JSON payload and SubmitAsync's deadline token; a null response,
    /// HttpRequestException or IOException becomes a failure result.
    /// </summary>
    public interface ISignupTransport
    {
        Task<SignupHttpResponse> PostAsync(byte[] body, CancellationToken cancellation);
    }

    /// <summary>
    /// Raw reply from the transport; SubmitAsync checks code, content type and body size before
    /// parsing.
    /// </summary>
    public sealed class SignupHttpResponse
    {
        public int StatusCode { get; private set; }
        public string ContentType { get; private set; }
        public byte[] Body { get; private set; }

        public SignupHttpResponse(int statusCode, string contentType, byte[] body)
        {
            StatusCode = statusCode;
            ContentType = contentType;
            Body = body;
        }
    }

    /// <summary>
    /// The constructor does not validate, so Prepare is what supplies a normalized email and a
    /// fresh request id.
    /// </summary>
    public sealed class SignupSubmission
    {
        public string Email { get; private set; }
        public bool MarketingOptIn { get; private set; }
        public string RequestId { get; private set; }

        public SignupSubmission(string email, bool marketingOptIn, string requestId)
        {
            Email = email;
            MarketingOptIn = marketingOptIn;
            RequestId = requestId;
        }
    }

    /// <summary>
    /// Persisted is true only on the fully validated success path; failures have null ReceiptId and
    /// RegistrationToken.
    /// </summary>
    public sealed class SignupResult
    {
        public bool Persisted { get; private set; }
        public string ReceiptId { get; private set; }
        public string RegistrationToken { get; private set; }
        public string Message { get; private set; }

        public SignupResult(bool persisted, string receiptId, string registrationToken, string message)
        {
            Persisted = persisted;
            ReceiptId = receiptId;
            RegistrationToken = registrationToken;
            Message = message;
        }
    }
}
