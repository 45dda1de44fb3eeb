/*
 * Sends HTTP requests to a full API URL through one process-wide HttpClient, in both blocking and
 * asynchronous forms. Each method builds a new HttpRequestMessage. It adds an Authorization header
 * only when a non-blank token is given and always tags the request with IsSenderPC: y. Calls that
 * carry a body wrap the text as UTF-8 StringContent, whose media type comes from the Display
 * description of the ContentTypeEnum value. The response is returned unread, so status checks and
 * disposal are left to the caller.
 */
using CalreZa.Enum;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CalreZa.Utility
{
    public static class APISender
    {
        /// <summary>
        /// Every method uses this one client, so connections are pooled and reused across calls
        /// instead of being opened per request.
        /// </summary>
        static readonly HttpClient SharedHttpClient;

        /// <summary>
        /// Runs once, before any member of the class is first used, so the client is always ready
        /// when a send method runs.
        /// </summary>
        static APISender()
        {
            // Compressed responses are decompressed automatically. Pooled connections are retired
            // after one minute, so later requests open new connections and resolve the host name
            // again.
            SharedHttpClient = new HttpClient(new SocketsHttpHandler()
            {
                AutomaticDecompression = DecompressionMethods.All,
                PooledConnectionLifetime = TimeSpan.FromMinutes(1)

            });
            // Sets the process-wide DNS refresh interval to five minutes, which is 5 × 60 × 1000 =
            // 300000 ms. This is global ServicePointManager state, not a setting owned by this
            // client.
            ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
            // Asks the server to keep connections open on every request, matching the pooling set
            // up above.
            SharedHttpClient.DefaultRequestHeaders.ConnectionClose = false;
        }

        /// <summary>
        /// HTTP傳送
        /// </summary>
        public static async Task<HttpResponseMessage> HttpSendAsync(HttpMethod UseMethod, string jsonObj, string UserHashKey, string UserIV, string APIPath, ContentTypeEnum DataType, string AuthorizationToken, bool WithKeyIV, Dictionary<string, string> Headers = null)
        {
            // The content type string is the Description of the enum member's Display attribute.
            // It is used both for the header and for the body's media type.
            string ContentType = Utilities.GetEnumDisplayAttribute(DataType).Description;
            HttpRequestMessage request = new HttpRequestMessage();
            request.Method = UseMethod;
            // APIPath must be an absolute URI. A relative or malformed path makes new Uri throw
            // UriFormatException before anything is sent.
            request.RequestUri = new Uri(APIPath);
            // A null, empty or whitespace token means no Authorization header is sent. The token
            // is sent exactly as given, so any scheme prefix must already be part of it.
            if (!string.IsNullOrWhiteSpace(AuthorizationToken))
            {
                request.Headers.Add("Authorization", AuthorizationToken);
            }
            request.Headers.TryAddWithoutValidation("Content-Type", ContentType);
            request.Headers.Add("IsSenderPC", "y");
            if (Headers != null)
            {
                foreach (var header in Headers)
                {
                    // Caller headers are added after the fixed ones. Add validates them and throws
                    // if a name belongs on content rather than on the request.
                    request.Headers.Add(header.Key, header.Value);
                }
            }
            // The body is attached whatever the method is, and a null jsonObj makes StringContent
            // throw.
            request.Content = new StringContent(jsonObj, Encoding.UTF8, ContentType);
            return await SharedHttpClient.SendAsync(request);
        }
        /// <summary>
        /// Blocking twin of HttpSendAsync with the same request construction. HttpClient.Send holds
        /// the calling thread until the response arrives.
        /// </summary>
        public static HttpResponseMessage HttpSend(HttpMethod UseMethod, string jsonObj, string UserHashKey, string UserIV, string APIPath, ContentTypeEnum DataType, string AuthorizationToken, bool WithKeyIV, Dictionary<string, string> Headers = null)
        {
            string ContentType = Utilities.GetEnumDisplayAttribute(DataType).Description;
            HttpRequestMessage request = new HttpRequestMessage();
            request.Method = UseMethod;
            request.RequestUri = new Uri(APIPath);
            if (!string.IsNullOrWhiteSpace(AuthorizationToken))
            {
                request.Headers.Add("Authorization", AuthorizationToken);
            }
            request.Headers.TryAddWithoutValidation("Content-Type", ContentType);
            request.Headers.Add("IsSenderPC", "y");
            if (Headers != null)
            {
                foreach (var header in Headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }
            request.Content = new StringContent(jsonObj, Encoding.UTF8, ContentType);
            return SharedHttpClient.Send(request);
        }

        /// <summary>
        /// HTTP get 傳送
        /// </summary>
        public static async Task<HttpResponseMessage> HttpGetAsync(string APIPath, string AuthorizationToken)
        {
            // A GET carries no body and no Content-Type, and this method takes no extra headers.
            HttpRequestMessage request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(APIPath);
            if (!string.IsNullOrWhiteSpace(AuthorizationToken))
            {
                request.Headers.Add("Authorization", AuthorizationToken);
            }
            request.Headers.Add("IsSenderPC", "y");
            return await SharedHttpClient.SendAsync(request);
        }
        public static HttpResponseMessage HttpGet(string APIPath, string AuthorizationToken)
        {
            // Synchronous form of HttpGetAsync with the same headers.
            HttpRequestMessage request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(APIPath);
            if (!string.IsNullOrWhiteSpace(AuthorizationToken))
            {
                request.Headers.Add("Authorization", AuthorizationToken);
            }
            request.Headers.Add("IsSenderPC", "y");
            return SharedHttpClient.Send(request);
        }

        /// <summary>
        /// HTTP post 傳送
        /// </summary>
        public static async Task<HttpResponseMessage> HttpPostAsync(string jsonObj, string UserHashKey, string UserIV, string APIPath, ContentTypeEnum DataType, string AuthorizationToken, bool WithKeyIV)
        {
            // Same as HttpSendAsync with the method fixed to POST and no extra headers.
            string ContentType = Utilities.GetEnumDisplayAttribute(DataType).Description;
            HttpRequestMessage request = new HttpRequestMessage();
            request.Method = HttpMethod.Post;
            request.RequestUri = new Uri(APIPath);
            if (!string.IsNullOrWhiteSpace(AuthorizationToken))
            {
                request.Headers.Add("Authorization", AuthorizationToken);
            }
            request.Headers.TryAddWithoutValidation("Content-Type", ContentType);
            request.Headers.Add("IsSenderPC", "y");
            request.Content = new StringContent(jsonObj, Encoding.UTF8, ContentType);
            return await SharedHttpClient.SendAsync(request);
        }

        /// <summary>
        /// HTTP put 模式傳送
        /// </summary>
        public static async Task<HttpResponseMessage> HttpPutAsync(string jsonObj, string UserHashKey, string UserIV, string APIPath, ContentTypeEnum DataType, string AuthorizationToken, bool WithKeyIV)
        {
            // Same as HttpPostAsync except the method is PUT.
            string ContentType = Utilities.GetEnumDisplayAttribute(DataType).Description;
            HttpRequestMessage request = new HttpRequestMessage();
            request.Method = HttpMethod.Put;
            request.RequestUri = new Uri(APIPath);
            if (!string.IsNullOrWhiteSpace(AuthorizationToken))
            {
                request.Headers.Add("Authorization", AuthorizationToken);
            }
            request.Headers.TryAddWithoutValidation("Content-Type", ContentType);
            request.Headers.Add("IsSenderPC", "y");
            request.Content = new StringContent(jsonObj, Encoding.UTF8, ContentType);
            return await SharedHttpClient.SendAsync(request);
        }
    }
}
