/*
 * Runs synchronous HTTP requests through one shared HttpClient and returns the response body. Req
 * bounds each call with its own timeout and can also stop the call when a wait handle is
 * signalled. Post wraps Req to send and receive UTF-8 JSON text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace DeviceHub.Common
{
    public static class Http
    {
        public enum ProxyUsage
        {
            Auto
        }

        /// <summary>
        /// The client has no timeout of its own, so each call's limit comes from timeoutSeconds in
        /// Req.
        /// </summary>
        private static readonly HttpClient client = new HttpClient() { Timeout = Timeout.InfiniteTimeSpan };

        // Sends size bytes of stream from offset (none when stream is null) and returns the answer's bytes.
        public static byte[] Req(string url, string method, Stream stream, int offset, int size, int timeoutSeconds,
            IDictionary<string, string> headers, string contentType, WaitHandle cancelHandle, ProxyUsage proxyUsage)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
            if (stream != null)
            {
                // The body holds at most size bytes; if the stream ends sooner, only the bytes
                // read are sent.
                byte[] buffer = new byte[size];
                stream.Position = offset;
                // With throwOnEndOfStream false, a stream shorter than offset plus size gives a
                // shorter body rather than an exception.
                int read = stream.ReadAtLeast(buffer, size, false);
                request.Content = new ByteArrayContent(buffer, 0, read);
                if (contentType != null)
                {
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                }
            }

            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // The token fires after timeoutSeconds, and cancelling it aborts Send or the body read
            // with an OperationCanceledException.
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                RegisteredWaitHandle registration = null;
                if (cancelHandle != null)
                {
                    // The wait runs once on the thread pool with no time limit and cancels the
                    // same token when cancelHandle is signalled.
                    registration = ThreadPool.RegisterWaitForSingleObject(cancelHandle, (state, timedOut) => cts.Cancel(), null, Timeout.Infinite, true);
                }

                try
                {
                    using (HttpResponseMessage response = client.Send(request, cts.Token))
                    {
                        // Any non-success status throws HttpRequestException before the body is
                        // read.
                        response.EnsureSuccessStatusCode();
                        return response.Content.ReadAsByteArrayAsync(cts.Token).GetAwaiter().GetResult();
                    }
                }
                finally
                {
                    // Unregistering in finally ends the wait as soon as the request finishes,
                    // whether it succeeded or threw.
                    if (registration != null)
                    {
                        registration.Unregister(null);
                    }
                }
            }
        }

        // Posts a text body (none when body is null) and returns the answer's text.
        public static string Post(string url, string body, int timeoutSeconds, IDictionary<string, string> headers, WaitHandle cancelHandle)
        {
            // A null body sends no content and so no Content-Type; for example, body "{}" sends
            // two bytes as application/json.
            byte[] bytes = body == null ? null : Encoding.UTF8.GetBytes(body);
            Stream stream = bytes == null ? null : new MemoryStream(bytes);
            return Encoding.UTF8.GetString(Req(url, "POST", stream, 0, bytes == null ? 0 : bytes.Length, timeoutSeconds,
                headers, "application/json", cancelHandle, ProxyUsage.Auto));
        }
    }
}
