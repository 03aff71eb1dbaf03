/*
 * Posts one serialized message per call and returns the server's decoded answer, retrying only
 * when no HTTP response arrives at all. The message is packed and optionally gzipped once, then
 * reposted on each attempt. The cookie passed by ref carries the session from call to call, and
 * the status code comes back through code. Exceptions other than WebException propagate.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Nexus.Protocol;
using Nexus.Protocol.HiveSync;

namespace Nexus.Client
{
    /// <summary>
    /// Posts messages over HTTP, gzipped both ways when compression is on, keeping the session cookie.
    /// </summary>
    public class HTTPTransport : Transport
    {
        /// <summary>
        /// _retries is the number of attempts after the first one, and _retryInterval is the pause
        /// between attempts in seconds.
        /// </summary>
        private readonly INexusClientApplication _clientApp;
        private readonly string _url;
        private readonly int _retries;
        private readonly int _retryInterval;

        public HTTPTransport(INexusClientApplication clientApp, string url, int retries, int retryInterval)
        {
            _clientApp = clientApp;
            _url = url;
            _retries = retries;
            _retryInterval = retryInterval;
        }

        public override Message DoRequest(MessagePackager packager, Message msg, string contentType, bool compression, bool encryption, string user, ref string cookie, out int code)
        {
            MemoryStream ms = new MemoryStream();
            packager.WriteMessageToStream(msg, ms);
            // The body is built once outside the loop, so every retry resends the same bytes with
            // a matching ContentLength.
            byte[] body = compression ? Zip(ms.ToArray(), CompressionMode.Compress) : ms.ToArray();

            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_url);
                    request.Method = "POST";
                    request.ContentType = contentType;
                    request.ContentLength = body.Length;
                    if (compression)
                    {
                        request.Headers["Content-Encoding"] = "gzip";
                        request.Headers["Accept-Encoding"] = "gzip";
                    }
                    if (!string.IsNullOrEmpty(cookie))
                        request.Headers["Cookie"] = cookie;
                    using (Stream s = request.GetRequestStream())
                        s.Write(body, 0, body.Length);
                    // Bytes are counted on every attempt that wrote the body, so a retried send is
                    // counted again.
                    _clientApp.BytesSent(body.Length);

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        code = (int)response.StatusCode;
                        string setCookie = response.Headers["Set-Cookie"];
                        if (!string.IsNullOrEmpty(setCookie))
                            cookie = setCookie.Split(';')[0];
                        MemoryStream answer = new MemoryStream();
                        using (Stream s = response.GetResponseStream())
                            s.CopyTo(answer);
                        _clientApp.BytesRecvd(answer.Length);
                        // Received bytes are counted before decompression, and decompression
                        // follows the response's Content-Encoding rather than the compression
                        // flag.
                        byte[] data = response.ContentEncoding == "gzip" ? Zip(answer.ToArray(), CompressionMode.Decompress) : answer.ToArray();
                        return data.Length > 0 ? (Message)packager.DecodeMessage(data) : null;
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse error = ex.Response as HttpWebResponse;
                    // A server that answered with an error status is not retried; its code is
                    // returned with a null message.
                    if (error != null)
                    {
                        code = (int)error.StatusCode;
                        return null;
                    }
                    // attempt counts from 0, so retries = 2 with an interval of 5 gives up to
                    // three posts and 10 seconds of sleep before code 0 is returned with null.
                    if (attempt >= _retries)
                    {
                        code = 0;
                        return null;
                    }
                    Thread.Sleep(_retryInterval * 1000);
                }
            }
        }

        private static byte[] Zip(byte[] data, CompressionMode mode)
        {
            MemoryStream result = new MemoryStream();
            // The compressing GZipStream is disposed before ToArray so the gzip trailer is
            // written; MemoryStream.ToArray still works after the stream is closed.
            if (mode == CompressionMode.Compress)
                using (GZipStream gz = new GZipStream(result, mode))
                    gz.Write(data, 0, data.Length);
            else
                using (GZipStream gz = new GZipStream(new MemoryStream(data), mode))
                    gz.CopyTo(result);
            return result.ToArray();
        }
    }
}
