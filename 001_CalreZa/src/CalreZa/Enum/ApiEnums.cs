using System.ComponentModel.DataAnnotations;

namespace CalreZa.Enum
{
    /// <summary>
    /// HTTP method of an API request (ApiSenderExtend maps each to an HttpMethod).
    /// </summary>
    public enum HttpMethodEnum
    {
        Get,
        Post,
        Put,
        Delete
    }

    /// <summary>
    /// Content type of an API request; APISender sends the Display description as the media type.
    /// </summary>
    public enum ContentTypeEnum
    {
        [Display(Description = "application/json")]
        Json
    }

    /// <summary>
    /// Authorization scheme; its name prefixes the token in APIQueryModel.AuthorizationToken.
    /// </summary>
    public enum AuthorizationEnum
    {
        Bearer
    }
}
