/*
 * Thin static wrappers over WebClient for the site's JSON and file traffic. Each call creates its
 * own client through CreateClient and disposes of it when done. Only UploadJsonData passes a trace
 * id, so only POSTs carry the TraceId header.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace RenreRen.HttpClient
{
    /// <summary>
    /// HTTP-запросы к сайту: JSON и файлы.
    /// </summary>
    public static class HttpClient
    {
        public static T Get<T>(string url)
        {
            using (var client = CreateClient(null))
            {
                // The body is decoded as UTF-8 because of the client's Encoding setting. A JSON
                // body of "null" comes back as default(T).
                return JsonConvert.DeserializeObject<T>(client.DownloadString(url));
            }
        }

        /// <summary>
        /// POSTs the data as JSON; the trace id travels in the TraceId header.
        /// </summary>
        public static void UploadJsonData(string url, object data, string traceId)
        {
            using (var client = CreateClient(traceId))
            {
                // Set after CreateClient so it joins the optional TraceId header on the same
                // request.
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(url, "POST", JsonConvert.SerializeObject(data));
            }
        }

        public static void DownloadFile(string url, string filePath)
        {
            using (var client = CreateClient(null))
            {
                // WebClient.DownloadFile replaces any existing file at filePath.
                client.DownloadFile(url, filePath);
            }
        }

        private static WebClient CreateClient(string traceId)
        {
            // UTF-8 governs how DownloadString and UploadString decode and encode text.
            var client = new WebClient { Encoding = Encoding.UTF8 };
            // A null or empty trace id adds no header at all.
            if (!string.IsNullOrEmpty(traceId))
            {
                client.Headers["TraceId"] = traceId;
            }
            return client;
        }
    }
}
