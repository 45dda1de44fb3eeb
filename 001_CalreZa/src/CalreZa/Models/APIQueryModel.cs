using CalreZa.Enum;
using CalreZa.Utility;
using Localization;

namespace CalreZa.Models
{
    /// <summary>
    /// API 請求參數模型基礎類別，用於封裝 API 呼叫所需的所有請求資訊，包含請求方法、內容類型、資料體、授權資訊等設定
    /// </summary>
    public class APIQueryModel
    {
        /// <summary>
        /// 前端 HTTP 請求方式 (GET 或 POST 等)
        /// </summary>
        private HttpMethodEnum formMethod;

        /// <summary>
        /// 前端 HTTP 請求內容類型
        /// </summary>
        private ContentTypeEnum dataType;

        /// <summary>
        /// API 請求的 JSON 格式原始字串，包含要傳送給伺服器的請求內容
        /// </summary>
        private string jsonString = null!;

        /// <summary>
        /// 加密作業所需的金鑰
        /// </summary>
        private string hashKey = null!;

        /// <summary>
        /// 加密作業所需的初始化向量
        /// </summary>
        private string hashIv = null!;

        /// <summary>
        /// 授權類型列舉值
        /// </summary>
        private AuthorizationEnum authorizationType;

        /// <summary>
        /// 授權權杖內容字串值 (底層欄位)
        /// </summary>
        private string rawToken = null!;

        /// <summary>
        /// API 服務端點的完整 URL 位址
        /// </summary>
        private string apiUrl = null!;

        /// <summary>
        /// 初始化 APIQueryModel 類別的新執行個體，預設使用 HTTP POST 請求方式。
        /// </summary>
        public APIQueryModel()
        {
            // Requests default to POST unless the caller overrides FormMethod after construction.
            FormMethod = HttpMethodEnum.Post;
        }

        /// <summary>
        /// 前端請求方式 get 或 post
        /// </summary>
        public HttpMethodEnum FormMethod
        {
            get { return formMethod; }
            set { formMethod = value; }
        }

        /// <summary>
        /// 前端請求內容類型
        /// </summary>
        public ContentTypeEnum DataType
        {
            get { return dataType; }
            set { dataType = value; }
        }

        /// <summary>
        /// 以 JSON 格式字串的請求內容
        /// </summary>
        public string JsonString
        {
            get { return jsonString; }
            set { jsonString = value; }
        }

        /// <summary>
        /// 加密作業所需的金鑰
        /// </summary>
        public string HashKey
        {
            get { return hashKey; }
            set { hashKey = value; }
        }

        /// <summary>
        /// 加密作業所需的初始化向量
        /// </summary>
        public string HashIV
        {
            get { return hashIv; }
            set { hashIv = value; }
        }

        /// <summary>
        /// 憑證類型列舉
        /// </summary>
        public AuthorizationEnum AuthorizationTypeEnum
        {
            get { return authorizationType; }
            set { authorizationType = value; }
        }

        /// <summary>
        /// The getter and setter wrap the raw token so AuthorizationToken can return a formatted
        /// value while storing only the bare token.
        /// </summary>
        private string GetRawToken()
        {
            return rawToken;
        }

        private void SetRawToken(string token)
        {
            rawToken = token;
        }

        /// <summary>
        /// 憑證內容字串
        /// </summary>
        public string AuthorizationToken
        {
            // The getter never returns what the setter stored: it prefixes the authorization type
            // name and a localized separator to the raw token.
            get
            {
                string result = string.Empty;

                // A null, empty or whitespace token yields an empty string rather than a bare type
                // prefix, so callers can test for an empty result to skip sending an authorization
                // header.
                if (!string.IsNullOrWhiteSpace(GetRawToken()))
                {
                    // Reading this back and assigning it again would store the prefix inside the
                    // raw token and double it on the next read.
                    result = AuthorizationTypeEnum.ToString() + StringTable.LocalizedText6() + GetRawToken();
                }

                return result;
            }
            set { SetRawToken(value); }
        }

        /// <summary>
        /// 前端 api url
        /// </summary>
        public string ApiUrl
        {
            get { return apiUrl; }
            set { apiUrl = value; }
        }
    }

    /// <summary>
    /// API 請求參數模型泛型類別，繼承自 APIQueryModel，提供型別安全的請求資料封裝功能
    /// </summary>
    /// <typeparam name="T">請求資料的類型參數，必須是引用類型且具有無參數建構函式</typeparam>
    /// <remarks>
    /// <para>此泛型類別簡化了 API 請求的建立過程，提供型別安全的資料傳遞機制</para>
    ///
    /// <para>主要功能：</para>
    /// <list type="bullet">
    /// <item><description>自動將請求物件序列化為 JSON 格式</description></item>
    /// <item><description>提供編譯時期的類型檢查</description></item>
    /// <item><description>簡化強類型 API 請求的建立</description></item>
    /// </list>
    ///
    /// <para>使用範例：</para>
    /// <code>
    /// var request = new APIQueryModel&lt;UserModel&gt;(userData)
    /// {
    ///     ApiUrl = "https://api.example.com/users",
    ///     FormMethod = HttpMethodEnum.Post
    /// };
    /// </code>
    /// </remarks>
    public class APIQueryModel<T> : APIQueryModel where T : class, new()
    {
        /// <summary>
        /// 初始化 APIQueryModel&lt;T&gt; 泛型類別的新執行個體。將請求資料物件轉換為 JSON 格式字串並設定為底層類別的 JsonString 屬性。
        /// </summary>
        /// <param name="RequestData">API 請求的資料物件，將被序列化為 JSON 格式</param>
        public APIQueryModel(T RequestData)
        {
            // The request body is serialized once here; later changes to the RequestData object
            // are not reflected in JsonString.
            JsonString = ConvertUtilities.JsonSerialize<T>(RequestData)!;
        }
    }
}
