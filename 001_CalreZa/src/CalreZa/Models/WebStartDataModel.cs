/*
 * Optional service code and region. Both stay null until assigned.
 */
namespace CalreZa.Models
{
    public class WebStartDataModel
    {
        public string? ServiceCode { get; set; }
        public string? ServiceRegion { get; set; }
    }
}
