/*
 * Root of the product list JSON. Products is null when the key is absent.
 */
using System.Collections.Generic;
using DORROLIX.Shared;
using System.Text.Json.Serialization;

namespace CalreZa.Models
{
    public class ProductList
    {
        [JsonPropertyName("products")]
        public List<ProductInfo>? Products { get; set; }
    }
}
