/*
 * Extension methods that send an APIQueryModel through APISender and turn the HTTP response into a
 * typed result paired with its numeric status code. The synchronous method and the first
 * asynchronous method share one flow. Each picks a send call by form method and deserializes the
 * body on 200 or 202. On any other status it builds a new T and puts the error body into the
 * property named by a string-table entry, or deserializes the whole body into T when T has no such
 * property. The model-only overload issues just a GET and accepts only 200.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CalreZa.Models;
using Localization;
namespace CalreZa.Utility
{
    // ApiSender 的擴充方法用於擴充功能及速度提升
    public static class ApiSenderExtend
    {
        /// <summary>
        /// API 呼叫（同步）
        /// <para>指定泛型類別做為Http Action Return Type</para>
        /// </summary>
        /// <typeparam name="T">指定的泛型類別名稱</typeparam>
        /// <param name="apiQueryModel">相關有關API之請求參數</param>
        /// <param name="WithKeyIV">有無KeyIV，影響加密等行為，只有舊的API有Key/IV 的需求</param>
        /// <param name="Headers">HttpClient的Request Headers 使用</param>
        /// <returns>回傳指定泛型類別object與Status Code</returns>
        public static (T, int) APIRestResponse<T>(this APIQueryModel apiQueryModel, bool WithKeyIV = true, Dictionary<string, string> Headers = null) where T : class, new()
        {
            // Only the send branch uses the mapped HttpMethod. Get goes to HttpGet, so the Post
            // default that Get maps to has no effect there.
            var httpMethod = GetHttpMethodEnumType(apiQueryModel.FormMethod);
            // For a FormMethod outside the four cases, this fresh message stays as the response.
            // Its status defaults to 200 and its content is empty, so the call returns a new T
            // with status 200.
            HttpResponseMessage response = new HttpResponseMessage();
            switch (apiQueryModel.FormMethod)
            {
                case Enum.HttpMethodEnum.Get:
                    response = APISender.HttpGet(apiQueryModel.ApiUrl, apiQueryModel.AuthorizationToken);
                    break;
                case Enum.HttpMethodEnum.Post:
                case Enum.HttpMethodEnum.Put:
                case Enum.HttpMethodEnum.Delete:
                    response = APISender.HttpSend(httpMethod, apiQueryModel.JsonString, apiQueryModel.HashKey, apiQueryModel.HashIV, apiQueryModel.ApiUrl, apiQueryModel.DataType, apiQueryModel.AuthorizationToken, WithKeyIV, Headers);
                    break;
                default:
                    break;
            }

            // The response and its content stream are released when the call returns.
            using HttpResponseMessage sentResponse = response;
            int statusCode = (int)response.StatusCode;
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Accepted)
            {
                string body = ReadStreamToEnd(response.Content.ReadAsStream());
                // An empty or whitespace body yields a default-constructed T instead of a null
                // result.
                return (string.IsNullOrWhiteSpace(body) ? new T() : ConvertUtilities.JsonDeserialize<T>(body, true), statusCode);
            }

            T fallback = new T();
            // On the error path, reflection probes T for a property whose name is a string-table
            // entry. If it exists, it receives the error body, so callers read failure details
            // there while the other members keep their defaults.
            var statusProperty = fallback.GetType().GetProperty(StringTable.LocalizedText22());
            if (statusProperty == null)
            {
                // Without that property, the error body is parsed as T itself, and a null parse
                // falls back to the empty instance.
                T parsed = ConvertUtilities.JsonDeserialize<T>(ReadStreamToEnd(response.Content.ReadAsStream()), true);
                return (parsed ?? fallback, statusCode);
            }

            var propertyType = statusProperty.PropertyType;
            string errorBody = ReadStreamToEnd(response.Content.ReadAsStream());
            // When the property's type name, lowercased, equals the string-table entry, the raw
            // text is converted directly; any other property type is deserialized from the body as
            // JSON.
            object propertyValue = propertyType.Name.ToLower() == StringTable.LocalizedText23()
                ? Convert.ChangeType(errorBody, propertyType)
                : ConvertUtilities.JsonDeserializeObject(errorBody, propertyType);
            statusProperty.SetValue(fallback, propertyValue);
            return (fallback, statusCode);
        }

        /// <summary>
        /// API 呼叫
        /// <para>指定泛型類別做為Http Action Return Type</para>
        /// <para>如果上方泛型類別是空物件，則以Http Status Code 決定是否呼叫。</para>
        /// </summary>
        /// <typeparam name="T">指定的泛型類別名稱</typeparam>
        /// <param name="apiQueryModel">相關有關API之請求參數</param>
        /// <param name="WithKeyIV">有無KeyIV，影響加密等行為，只有舊的API有Key/IV 的需求</param>
        /// <param name="Headers">HttpClient的Request Headers 使用</param>
        /// <returns>回傳指定泛型類別object與Status Code</returns>
        public static async Task<(T, int)> APIRestResponseAsync<T>(this APIQueryModel apiQueryModel, bool WithKeyIV = true, Dictionary<string, string> Headers = null) where T : class, new()
        {
            var httpMethod = GetHttpMethodEnumType(apiQueryModel.FormMethod);
            HttpResponseMessage response = new HttpResponseMessage();
            switch (apiQueryModel.FormMethod)
            {
                case Enum.HttpMethodEnum.Get:
                    response = await APISender.HttpGetAsync(apiQueryModel.ApiUrl, apiQueryModel.AuthorizationToken);
                    break;
                case Enum.HttpMethodEnum.Post:
                case Enum.HttpMethodEnum.Put:
                case Enum.HttpMethodEnum.Delete:
                    response = await APISender.HttpSendAsync(httpMethod, apiQueryModel.JsonString, apiQueryModel.HashKey, apiQueryModel.HashIV, apiQueryModel.ApiUrl, apiQueryModel.DataType, apiQueryModel.AuthorizationToken, WithKeyIV, Headers);
                    break;
                default:
                    break;
            }

            // This follows the same flow as the synchronous method, but the body is read
            // asynchronously as a string.
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Accepted)
            {
                string responseContent = await response.Content.ReadAsStringAsync();
                return (string.IsNullOrWhiteSpace(responseContent) ? new T() : ConvertUtilities.JsonDeserialize<T>(responseContent, true), (int)response.StatusCode);
            }
            T fallback = new T(); ;
            var statusProperty = fallback.GetType().GetProperty(StringTable.LocalizedText22());
            if (statusProperty != null)
            {
                var propertyType = statusProperty.PropertyType;
                var errorBody = await response.Content.ReadAsStringAsync();
                object propertyValue;
                if(propertyType.Name.ToLower() == StringTable.LocalizedText23()){
                    propertyValue = Convert.ChangeType(errorBody, propertyType);
                }else{
                    propertyValue = ConvertUtilities.JsonDeserializeObject(errorBody, propertyType);
                }
                statusProperty.SetValue(fallback, propertyValue);
                return (fallback, (int)response.StatusCode);
            }
            else
            {
                try
                {
                    var Content = await response.Content.ReadAsStringAsync();
                    // A null parse returns the empty fallback, and a parse exception reaches the
                    // caller unchanged.
                    T parsed = ConvertUtilities.JsonDeserialize<T>(Content, true);
                    if (parsed == null)
                    {
                        return (fallback, (int)response.StatusCode);
                    }
                    else
                    {
                        return (parsed, (int)response.StatusCode);
                    }
                }
                catch (Exception)
                {
                    throw ;
                }
            }
        }
    


        /// <summary>
        /// API 單純Get
        /// </summary>
        public static async Task<(T, int)> APIRestResponseAsync<T>(this APIQueryModel apiQueryModel)
        {
            //  使用靜態方式
            using var response = await APISender.HttpGetAsync(apiQueryModel.ApiUrl, StringTable.LocalizedText18());
            // This GET sends a string-table entry as its token, not the model's
            // AuthorizationToken. Any status other than 200, including 202, returns default(T),
            // which is null for reference types, and leaves the body unread.
            T result = default(T);
            int StatusCode = (int)response.StatusCode;
            if (StatusCode != (int)HttpStatusCode.OK)  // 回傳結果失敗 !
            {
                return (result, StatusCode);
            }

            // T has no constraints here, so a type-name match with the string-table entry returns
            // the body as converted text instead of JSON. A call passing only the model resolves
            // to this overload, because C# prefers a candidate that needs no default arguments.
            var type = typeof(T);
            var Content = await response.Content.ReadAsStringAsync();
            if(type.Name.ToLower() == StringTable.LocalizedText23()){
                result = (T)Convert.ChangeType(Content, type);
            }else{
                result = (T)ConvertUtilities.JsonDeserializeObject(Content, type);
            }
            return (result, StatusCode);
        }

        /// <summary>
        /// 讀取串流全部內容
        /// </summary>
        private static string ReadStreamToEnd(Stream stream)
        {
            // Reads from the stream's current position to its end, detecting a byte-order mark and
            // otherwise decoding as UTF-8.
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// 將表單方法轉為 HttpMethod，未知者以 Post 處理
        /// </summary>
        private static HttpMethod GetHttpMethodEnumType(Enum.HttpMethodEnum formMethod)
        {
            // Any value other than Put or Delete, including Get and values outside the enum, maps
            // to Post.
            switch (formMethod)
            {
                case Enum.HttpMethodEnum.Put:
                    return HttpMethod.Put;
                case Enum.HttpMethodEnum.Delete:
                    return HttpMethod.Delete;
                case Enum.HttpMethodEnum.Post:
                default:
                    return HttpMethod.Post;
            }
        }
    }

}
