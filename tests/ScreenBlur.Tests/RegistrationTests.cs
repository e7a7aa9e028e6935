/*
 * Tests the registration path piece by piece. It covers the verifier that accepts or refuses
 * signed receipt tokens, and the client that normalizes an email and turns transport replies into
 * results. It also covers the store that saves receipts to disk, the HTTP transport against a
 * local listener, and the sign-up form end to end. TestSigner makes tokens with a test key and
 * supplies a verifier that trusts that key. ReplyTransport answers with canned replies instead of
 * the network and counts how many posts it receives.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ScreenBlur.Tests
{
    public class RegistrationReceiptVerifierTests
    {
        [Fact]
        public void TokenSignedByTrustedKeyVerifies()
        {
            string requestId = Guid.NewGuid().ToString("D");
            // The token is signed for this request id, which Verify checks against its second
            // argument.
            string token = TestSigner.Token(requestId);

            RegistrationReceipt receipt = TestSigner.Verifier().Verify(token, requestId);

            Assert.Equal(token, receipt.Token);
            // A valid receipt echoes both the token it came from and that token's request id.
            Assert.Equal(requestId, receipt.RequestId);
        }

        [Fact]
        public void AlteredForeignOrFutureTokensAreRefused()
        {
            string requestId = Guid.NewGuid().ToString("D");
            string token = TestSigner.Token(requestId);
            string[] parts = token.Split('.');
            // Takes the third of a token's four dot-separated parts from another valid token, to
            // be spliced between the original first, second and fourth parts below.
            string otherPayload = TestSigner.Token(Guid.NewGuid().ToString("D")).Split('.')[2];
            RegistrationReceiptVerifier verifier = TestSigner.Verifier();

            Assert.Throws<InvalidDataException>(() => verifier.Verify(
                parts[0] + "." + parts[1] + "." + otherPayload + "." + parts[3], null));
            // This token is signed under key id other-key, which the test verifier does not trust.
            Assert.Throws<InvalidDataException>(() => verifier.Verify(
                TestSigner.Token(requestId, DateTime.UtcNow, "other-key"), null));
            // An untampered token, checked against a different expected request id.
            Assert.Throws<InvalidDataException>(() => verifier.Verify(token,
                Guid.NewGuid().ToString("D")));
            // A token issued six minutes ahead of now, even though it carries the trusted key id.
            Assert.Throws<InvalidDataException>(() => verifier.Verify(
                TestSigner.Token(requestId, DateTime.UtcNow.AddMinutes(6), TestSigner.KeyId), null));
            // The production verifier refuses a token made with the test key.
            Assert.Throws<InvalidDataException>(() =>
                RegistrationReceiptVerifier.CreateProduction().Verify(token, null));
        }
    }

    public class SignupClientTests
    {
        [Fact]
        public void PrepareReusesTheSubmissionOnlyForTheSameEmailAndChoice()
        {
            SignupSubmission first = SignupClient.Prepare(" Someone@Example.com ", true, null);

            // Surrounding spaces are trimmed and the address is lower-cased.
            Assert.Equal("someone@example.com", first.Email);
            // Passing the earlier submission back with the same email and choice returns that same
            // object, keeping its request id; a changed choice gets a new request id.
            Assert.Same(first, SignupClient.Prepare("someone@example.com", true, first));
            Assert.NotEqual(first.RequestId,
                SignupClient.Prepare("someone@example.com", false, first).RequestId);
            // Empty input and an inner space each fail with their own message.
            Assert.Equal("Enter a valid email address.", Assert.Throws<ArgumentException>(
                () => SignupClient.NormalizeEmail("")).Message);
            Assert.Equal("Enter a plain email address without spaces.",
                Assert.Throws<ArgumentException>(() => SignupClient.NormalizeEmail("a b@example.com")).Message);
        }

        [Fact]
        public async Task AcceptedReplyIsPersistedWithItsToken()
        {
            SignupSubmission submission = SignupClient.Prepare("someone@example.com", false, null);

            SignupResult result = await new SignupClient(ReplyTransport.Accepting())
                .SubmitAsync(submission, CancellationToken.None);

            Assert.True(result.Persisted);
            Assert.Equal(submission.RequestId, result.ReceiptId);
            // Verify throws on a mismatch, so reaching the end shows the token was signed for this
            // submission's request id.
            TestSigner.Verifier().Verify(result.RegistrationToken, submission.RequestId);
        }

        [Fact]
        public async Task RefusedMalformedOrForeignRepliesFail()
        {
            SignupSubmission submission = SignupClient.Prepare("someone@example.com", false, null);
            // An accepted reply body for this request with nothing appended; the second argument
            // appends raw JSON fields to the body.
            string accepted = ReplyTransport.Accepted(submission.RequestId, "");
            // Each reply fails for one reason: a 429 status, an HTML content type, another
            // request's id, an unknown extra field, or an added ok field set to true.
            var replies = new[]
            {
                ReplyTransport.Json(429, "{}"),
                new SignupHttpResponse(200, "text/html", Encoding.UTF8.GetBytes(accepted)),
                ReplyTransport.Json(200, ReplyTransport.Accepted(Guid.NewGuid().ToString("D"), "")),
                ReplyTransport.Json(200, ReplyTransport.Accepted(submission.RequestId, ",\"extra\":1")),
                ReplyTransport.Json(200, ReplyTransport.Accepted(submission.RequestId, ",\"ok\":true"))
            };
            var messages = new string[replies.Length];
            for (int i = 0; i < replies.Length; i++)
            {
                SignupHttpResponse reply = replies[i];
                // A new client is built for each reply, and every client is sent the same
                // submission.
                SignupResult result = await new SignupClient(
                    new ReplyTransport(body => Task.FromResult(reply))).SubmitAsync(submission, CancellationToken.None);
                Assert.False(result.Persisted);
                Assert.Null(result.RegistrationToken);
                messages[i] = result.Message;
            }

            Assert.Equal("Too many attempts. Please try again later.", messages[0]);
            Assert.Equal("Registration could not be confirmed. Try again.", messages[1]);
            // The wrong content type, the foreign id and the extra field all give the same
            // could-not-be-confirmed message.
            Assert.Equal(messages[1], messages[2]);
            Assert.Equal(messages[1], messages[3]);
            // Only the reply with ok added gets the message that offers a retry.
            Assert.Equal("Registration could not be confirmed. You can retry.", messages[4]);
        }

        [Fact]
        public async Task TransportThatDoesNotAnswerTimesOut()
        {
            // The task from a bare TaskCompletionSource never completes, so only the 200 ms
            // timeout given to the client ends the wait.
            var silent = new ReplyTransport(body => new TaskCompletionSource<SignupHttpResponse>().Task);
            SignupSubmission submission = SignupClient.Prepare("someone@example.com", false, null);

            SignupResult result = await new SignupClient(silent, TimeSpan.FromMilliseconds(200))
                .SubmitAsync(submission, CancellationToken.None);

            Assert.False(result.Persisted);
            Assert.StartsWith("Registration timed out.", result.Message);
        }
    }

    public class SignupStateStoreTests
    {
        [Fact]
        public void SavedReceiptLoadsBack()
        {
            using (var folder = new TempFolder())
            {
                string token = TestSigner.Token(Guid.NewGuid().ToString("D"));
                // The receipt is saved by one store and loaded by another, so the token must come
                // back from the file.
                new SignupStateStore(folder.Path, TestSigner.Verifier()).Save(SignupState.Registered(token, true));

                SignupStateLoadResult loaded = new SignupStateStore(folder.Path, TestSigner.Verifier()).Load();

                Assert.Null(loaded.Warning);
                Assert.Equal(token, loaded.State.RegistrationToken);
            }
        }

        [Fact]
        public void FileChangedOutsideOrUnreadableIsKept()
        {
            using (var folder = new TempFolder())
            {
                var store = new SignupStateStore(folder.Path, TestSigner.Verifier());
                // Load runs while no file exists, and then the file appears from outside; Save
                // must then throw InvalidOperationException rather than overwrite it.
                store.Load();
                // Makes sure the folder exists before the file is written into it.
                Directory.CreateDirectory(folder.Path);
                File.WriteAllText(store.StatePath, "written elsewhere");

                Assert.Throws<InvalidOperationException>(() => store.Save(
                    SignupState.Registered(TestSigner.Token(Guid.NewGuid().ToString("D")), false)));
                Assert.Equal("written elsewhere", File.ReadAllText(store.StatePath));

                SignupStateLoadResult loaded = new SignupStateStore(folder.Path, TestSigner.Verifier()).Load();
                // A new store reading the unparseable file gives a warning and an empty token, and
                // leaves the file as it was.
                Assert.Equal("Your registration receipt could not be read. The original file will be preserved.",
                    loaded.Warning);
                Assert.Equal("", loaded.State.RegistrationToken);
                Assert.Equal("written elsewhere", File.ReadAllText(store.StatePath));
            }
        }
    }

    public class HttpSignupTransportTests
    {
        [Fact]
        public async Task PostsTheBodyAndReturnsStatusMediaTypeAndBody()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 lets the system pick a free port; the probe is then stopped so that
            // HttpListener can take that port.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/register/");
                listener.Start();
                byte[] sent = Encoding.UTF8.GetBytes("{\"email\":\"someone@example.com\"}");
                // The post starts before the listener accepts the request, and it is awaited only
                // after the reply has been closed.
                Task<SignupHttpResponse> posting = new HttpSignupTransport(
                    new Uri("http://127.0.0.1:" + port + "/register/")).PostAsync(sent, CancellationToken.None);

                HttpListenerContext context = await listener.GetContextAsync();
                var received = new MemoryStream();
                context.Request.InputStream.CopyTo(received);
                string requestType = context.Request.ContentType;
                // A 503 status comes back as an ordinary response, not as an exception.
                context.Response.StatusCode = 503;
                context.Response.ContentType = "application/json; charset=utf-8";
                byte[] reply = Encoding.UTF8.GetBytes("{\"ok\":false}");
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
                SignupHttpResponse response = await posting;

                Assert.Equal(sent, received.ToArray());
                Assert.StartsWith("application/json", requestType);
                Assert.Equal(503, response.StatusCode);
                // The media type is reported without its charset parameter.
                Assert.Equal("application/json", response.ContentType);
                Assert.Equal(reply, response.Body);
            }
        }
    }

    public class SignupFormTests
    {
        private static SignupForm Open(ReplyTransport transport, SignupStateStore store)
        {
            // The form is given the store's Load result as its starting state.
            var form = new SignupForm(new SignupClient(transport), store, store.Load(), TestSigner.Verifier());
            form.Show();
            return form;
        }

        [Fact]
        public void InvalidEmailShowsItsMessageAndSendsNothing()
        {
            using (var folder = new TempFolder()) Ui.Run(() =>
            {
                var transport = ReplyTransport.Accepting();
                using (SignupForm form = Open(transport, new SignupStateStore(folder.Path, TestSigner.Verifier())))
                {
                    Ui.Find<TextBox>(form, "SignupEmail").Text = "a b@example.com";
                    // Validation rejects the inner space before anything is sent, so the transport
                    // counts no posts.
                    Ui.Find<Button>(form, "SubmitSignup").PerformClick();

                    Assert.Equal("Enter a plain email address without spaces.", Ui.Find<Label>(form, "SignupStatus").Text);
                    Assert.Equal(0, transport.Posts);
                    Assert.Null(form.ConfirmedReceipt);
                }
            });
        }

        [Fact]
        public void AcceptedReplyConfirmsAndSavesTheReceipt()
        {
            using (var folder = new TempFolder()) Ui.Run(() =>
            {
                var transport = ReplyTransport.Accepting();
                using (SignupForm form = Open(transport, new SignupStateStore(folder.Path, TestSigner.Verifier())))
                {
                    bool accepted = false;
                    form.RegistrationAccepted += delegate { accepted = true; };
                    Ui.Find<TextBox>(form, "SignupEmail").Text = "someone@example.com";
                    Ui.Find<Button>(form, "SubmitSignup").PerformClick();
                    // Submission does not finish inside the click, so messages are pumped until
                    // RegistrationAccepted fires.
                    Ui.PumpUntil(() => accepted);

                    Assert.Equal(1, transport.Posts);
                    Assert.NotNull(form.ConfirmedReceipt);
                    Assert.Null(form.LocalWarning);
                    // A new store reading the same folder finds the confirmed token, which shows
                    // the receipt was saved to disk.
                    Assert.Equal(form.ConfirmedReceipt.Token, new SignupStateStore(folder.Path,
                        TestSigner.Verifier()).Load().State.RegistrationToken);
                }
            });
        }
    }
}
