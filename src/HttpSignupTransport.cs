using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenBlur
{
    /// <summary>
    /// Posts the registration body to the registration service and hands back the status code,
    /// the media type and the body's bytes for SignupClient to check.
    /// </summary>
    public sealed class HttpSignupTransport : ISignupTransport
    {
        private readonly HttpClient client = new HttpClient();
        private readonly Uri endpoint;

        public HttpSignupTransport(Uri endpoint)
        {
            if (endpoint == null) throw new ArgumentNullException("endpoint");
            this.endpoint = endpoint;
        }

        public async Task<SignupHttpResponse> PostAsync(byte[] body, CancellationToken cancellation)
        {
            using (ByteArrayContent content = new ByteArrayContent(body))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                using (HttpResponseMessage response = await client.PostAsync(endpoint, content, cancellation).ConfigureAwait(false))
                {
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // Only the media type is handed on, without parameters such as the charset,
                    // because SignupClient compares it with "application/json" exactly.
                    MediaTypeHeaderValue type = response.Content.Headers.ContentType;
                    return new SignupHttpResponse((int)response.StatusCode, type == null ? null : type.MediaType, bytes);
                }
            }
        }
    }
}
