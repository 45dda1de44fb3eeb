/*
 * Sends an auth token to a SetToken endpoint and turns the reply into a LoginResult. Login picks
 * the host, posts the JSON body through HttpHelper.PostString, logs only the reply length, then
 * deserializes it into LoginResponse. An empty reply, a parse failure, a ResultCode other than 1,
 * or a missing user id or login token each yield Success false with the raw reply attached. The
 * private request and response classes pin the JSON property names.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORROLIX.Shared.Logging;

namespace Authentication
{
    internal static class LoginService
    {
        private const string GetTokenByJwtApiHost = "https://alpha-sync.example";
        private const string GetTokenByJwtApiHostProd = "https://sync.example";

        internal static LoginResult Login(string serverType, string authToken)
        {
            // "alpha" in any letter case selects the alpha host. Every other value, including
            // null, selects the production host. DORROLIX_SERVICE_URL, where set, replaces both.
            string serviceUrl = Environment.GetEnvironmentVariable("DORROLIX_SERVICE_URL");
            string apiUrl = (!string.IsNullOrWhiteSpace(serviceUrl) ? serviceUrl.TrimEnd('/') : string.Equals(serverType, "alpha", StringComparison.OrdinalIgnoreCase) ? GetTokenByJwtApiHost : GetTokenByJwtApiHostProd) + "/SetToken";
            string requestJson = JsonSerializer.Serialize(new LoginRequest { AuthToken = authToken });

            string res = HttpHelper.PostString(apiUrl, requestJson);
            // Only the length is logged, never the body; a null reply logs 0.
            AppLogger.Write("[GetTokenByJwt] 回應：" + (res?.Length ?? 0));

            if (string.IsNullOrWhiteSpace(res))
            {
                return new LoginResult
                {
                    Success = false,
                    Message = "系統錯誤：GetTokenByJwt",
                    RawResponse = res
                };
            }

            LoginResponse? response;
            try
            {
                // A reply of the JSON literal null deserializes to null rather than throwing, so
                // the next check also covers that case.
                response = JsonSerializer.Deserialize<LoginResponse>(res);
            }
            catch (Exception ex)
            {
                AppLogger.Write($"[GetTokenByJwt] 解析 JSON 失敗: {ex.Message}");
                // 解析失敗 -> 回傳原始回應結果
                return new LoginResult
                {
                    Success = false,
                    Message = "系統錯誤：GetTokenByJwt",
                    RawResponse = res
                };
            }

            // The server's own message is preferred; the generic text is only a fallback when it
            // is blank.
            if (response == null || response.ResultCode != 1)
            {
                return new LoginResult
                {
                    Success = false,
                    Message = string.IsNullOrWhiteSpace(response?.ResultMessage) ? "系統錯誤：GetTokenByJwt" : response.ResultMessage,
                    RawResponse = res
                };
            }

            // A missing ResultData collapses to empty strings here, so the check below rejects it
            // instead of throwing.
            var userId = response.ResultData?.UserId ?? string.Empty;
            var loginToken = response.ResultData?.LoginToken ?? string.Empty;

            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(loginToken))
            {
                return new LoginResult
                {
                    Success = false,
                    Message = string.IsNullOrWhiteSpace(response.ResultMessage) ? "系統錯誤：GetTokenByJwt" : response.ResultMessage,
                    RawResponse = res
                };
            }

            // A null ResultMessage becomes an empty string so callers never see null in Message.
            return new LoginResult
            {
                Success = true,
                UserId = userId,
                LoginToken = loginToken,
                Message = response.ResultMessage ?? string.Empty,
                RawResponse = res
            };
        }

        private sealed class LoginRequest
        {
            [JsonPropertyName("AuthToken")]
            public string AuthToken { get; set; } = string.Empty;
        }

        private sealed class LoginResponse
        {
            [JsonPropertyName("ResultCode")]
            public int ResultCode { get; set; }

            [JsonPropertyName("ResultMessage")]
            public string? ResultMessage { get; set; }

            [JsonPropertyName("ResultData")]
            public LoginResponseData? ResultData { get; set; }
        }

        private sealed class LoginResponseData
        {
            /// <summary>
            /// The JSON key is "UserID" with a capital D; System.Text.Json matches names
            /// case-sensitively by default, so this spelling must match the server.
            /// </summary>
            [JsonPropertyName("UserID")]
            public string? UserId { get; set; }

            [JsonPropertyName("LoginToken")]
            public string? LoginToken { get; set; }
        }
    }

    /// <summary>
    /// Failure results set only Success, Message and RawResponse, so UserId and LoginToken keep
    /// their empty defaults.
    /// </summary>
    internal sealed class LoginResult
    {
        public bool Success { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string LoginToken { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string RawResponse { get; set; } = string.Empty;
    }
}
