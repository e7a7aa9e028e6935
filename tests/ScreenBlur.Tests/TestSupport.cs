using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The forms share one thread (see Ui.Run), so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenBlur.Tests
{
    /// <summary>
    /// Signs registration tokens with an RSA key of the test's own, which only the verifier made
    /// here trusts.
    /// </summary>
    internal static class TestSigner
    {
        public const string KeyId = "test-key";
        private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);

        public static RegistrationReceiptVerifier Verifier()
        {
            return new RegistrationReceiptVerifier(new Dictionary<string, RSAParameters>
            {
                { KeyId, Key.ExportParameters(false) }
            });
        }

        public static string Token(string requestId)
        {
            return Token(requestId, DateTime.UtcNow, KeyId);
        }

        public static string Token(string requestId, DateTime issuedAtUtc, string keyId)
        {
            string payload = "{\"schemaVersion\":1,\"purpose\":\"screen-blur-registration\"," +
                "\"audience\":\"screen-blur-windows\",\"requestId\":\"" + requestId +
                "\",\"issuedAtUtc\":\"" + issuedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") +
                "\",\"consentVersion\":\"screen-blur-registration-2026-10-03\"}";
            string signed = "sb1." + keyId + "." + Base64Url(Encoding.UTF8.GetBytes(payload));
            byte[] signature = Key.SignData(Encoding.ASCII.GetBytes(signed),
                CryptoConfig.MapNameToOID("SHA256"));
            return signed + "." + Base64Url(signature);
        }

        public static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>
    /// A transport that answers with what the test's function returns and counts the posts.
    /// </summary>
    internal sealed class ReplyTransport : ISignupTransport
    {
        private readonly Func<byte[], Task<SignupHttpResponse>> reply;
        public int Posts;

        public ReplyTransport(Func<byte[], Task<SignupHttpResponse>> reply)
        {
            this.reply = reply;
        }

        public Task<SignupHttpResponse> PostAsync(byte[] body, CancellationToken cancellation)
        {
            Interlocked.Increment(ref Posts);
            return reply(body);
        }

        /// <summary>
        /// Accepts every request the way the registration service does, with a token for the
        /// request's own id.
        /// </summary>
        public static ReplyTransport Accepting()
        {
            return new ReplyTransport(body =>
            {
                string requestId = (string)new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body))["requestId"];
                return Task.FromResult(Json(200, Accepted(requestId, "")));
            });
        }

        public static string Accepted(string requestId, string extraFields)
        {
            return "{\"ok\":true,\"persisted\":true,\"receiptId\":\"" + requestId +
                "\",\"consentVersion\":\"" + SignupClient.ConsentVersion +
                "\",\"registrationToken\":\"" + TestSigner.Token(requestId) + "\"" + extraFields + "}";
        }

        public static SignupHttpResponse Json(int status, string json)
        {
            return new SignupHttpResponse(status, "application/json", Encoding.UTF8.GetBytes(json));
        }
    }

    internal sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "screenblur-" + Guid.NewGuid().ToString("N"));

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            if (Directory.Exists(Path)) Directory.Delete(Path, true);
        }
    }

    internal static class Ui
    {
        private static readonly BlockingCollection<Action> Work = StartFormThread();

        /// <summary>
        /// Mono posts every form continuation to the thread that first used Windows Forms, so all
        /// form work runs on one thread for the whole run, as in the program.
        /// </summary>
        public static void Run(Action test)
        {
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { test(); }
                    catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) failure.Throw();
        }

        private static BlockingCollection<Action> StartFormThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Runs the form thread's messages until the condition holds, or fails after five seconds.
        /// </summary>
        public static void PumpUntil(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for the forms.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Clicks the overlay's "Remove region" menu item, which Windows opens on a right click in
        /// the window's frame.
        /// </summary>
        public static void ClickRemoveRegion(BlurOverlayForm overlay)
        {
            var menu = (ContextMenuStrip)typeof(BlurOverlayForm)
                .GetField("regionMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(overlay);
            Assert.Equal("Remove region", menu.Items[0].Text);
            menu.Items[0].PerformClick();
        }
    }
}
