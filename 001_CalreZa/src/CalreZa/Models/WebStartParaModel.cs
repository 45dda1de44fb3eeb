/*
 * Launch settings for a web start. The parameterless constructor gives defaults, and the string
 * constructor copies the four fields parsed by WebStartLaunchParameter.Parse.
 */
using DORROLIX.Shared;
using DORROLIX.Shared.WebStart;
using Localization;

namespace CalreZa.Models
{
    public class WebStartParaModel
    {
        private const string QA_SERVICE_REGION = "TW;Production";

        public WebStartParaModel()
        {
            Region = StringTable.LocalizedText79();
            ServiceCode = string.Empty;
            ServiceRegion = string.Empty;
            CheckUpdate = true;
        }

        public WebStartParaModel(string pParameter)
        {
            var model = WebStartLaunchParameter.Parse(pParameter);
            Region = model.Region;
            ServiceCode = model.ServiceCode;
            ServiceRegion = model.ServiceRegion;
            // The parsed value replaces the true set by the property initializer, which runs
            // before this constructor body.
            CheckUpdate = model.CheckUpdate;
        }

        public string Region { get; set; }
        public string ServiceCode { get; set; }
        public string ServiceRegion { get; set; }
        public bool CheckUpdate { get; set; } = true;
    }
}
