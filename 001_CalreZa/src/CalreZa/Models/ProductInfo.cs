/*
 * Catalog entry for one product as bound from the product list JSON, with install settings and
 * region data. ProductImg builds an image name by wrapping ProductId between the LocalizedText319
 * and LocalizedText320 texts. HdSpace uses default number binding, unlike the byte sizes in
 * ProductData.
 */
using System.Text.Json.Serialization;
using Localization;

namespace CalreZa.Models
{
    public class ProductInfo
    {
        [JsonPropertyName("seq")]
        public int Sequence { get; set; }
        [JsonPropertyName("productId")]
        public string ProductId { get; set; } = null!;
        [JsonPropertyName("productFolderName")]
        public string ProductFolderName { get; set; } = null!;
        [JsonPropertyName("hdSpace")]
        public long HdSpace { get; set; }
        [JsonPropertyName("infoData")]
        public string InfoData { get; set; } = null!;
        [JsonPropertyName("serviceCode")]
        public string ServiceCode { get; set; } = null!;
        [JsonPropertyName("serviceRegion")]
        public string ServiceRegion { get; set; } = null!;
        [JsonPropertyName("installCmd")]
        public string InstallCmd { get; set; } = null!;
        [JsonPropertyName("installMode")]
        public int InstallMode { get; set; }
        public string ProductImg => StringTable.LocalizedText319() + ProductId + StringTable.LocalizedText320();
    }
}
