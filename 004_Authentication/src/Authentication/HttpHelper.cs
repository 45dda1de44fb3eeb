/*
 * Blocking helpers that fetch or post text over HTTP, with a fresh HttpClient per call. Each one
 * waits on its task synchronously. Network and IO failures are swallowed: DownloadString and
 * PostString then return the default string, and DownloadToFile writes nothing when the request
 * fails.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using DORROLIX.Shared.Logging;
using DORROLIX.Shared.Patch;
using DORROLIX.Shared.Process;
using DORROLIX.Shared.Update;
using AlriTec.Utils;
using Microsoft.Win32;
using Process = DORROLIX.Shared.Process.ProcessHelper;

namespace Authentication
{
    internal class HttpHelper
    {
        static HttpHelper()
        {
            // Runs once before the first use of the class and sets TLS 1.2 for the whole process
            // through ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public static void DownloadToFile(string url, string filePath)
        {
            using HttpClient httpClient = new HttpClient();
            try
            {
                // GetStringAsync throws HttpRequestException for a non-success status, so an error
                // page is never written to the file.
                Task<string> task = httpClient.GetStringAsync(url);
                // A timeout surfaces as TaskCanceledException, which neither catch handles, so it
                // reaches the caller.
                task.GetAwaiter().GetResult();
                // Encoding.Unicode writes UTF-16 with a byte-order mark, replacing any earlier
                // content of the file.
                File.WriteAllText(filePath, task.Result, Encoding.Unicode);
            }
            catch (HttpRequestException)
            {
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Returns the default string on network or IO failure. Other errors, such as a bad URL,
        /// still reach the caller.
        /// </summary>
        public static string DownloadString(string url)
        {
            using HttpClient httpClient = new HttpClient();
            try
            {
                Task<string> task = httpClient.GetStringAsync(url);
                task.GetAwaiter().GetResult();
                return task.Result;
            }
            catch (HttpRequestException)
            {
            }
            catch (IOException)
            {
            }
            return Localization.StringTable.B();
        }

        public static string PostString(string url, string content)
        {
            using HttpClient httpClient = new HttpClient();
            try
            {
                using StringContent stringContent = new StringContent(content, Encoding.UTF8, Localization.StringTable.BG());
                // PostAsync does not throw on a non-success status, so the body of an error
                // response is returned like any other.
                Task<HttpResponseMessage> postTask = httpClient.PostAsync(url, stringContent);
                postTask.GetAwaiter().GetResult();
                Task<string> readTask = postTask.Result.Content.ReadAsStringAsync();
                readTask.GetAwaiter().GetResult();
                return readTask.Result;
            }
            catch (HttpRequestException)
            {
            }
            catch (IOException)
            {
            }
            return Localization.StringTable.B();
        }
    }
}
