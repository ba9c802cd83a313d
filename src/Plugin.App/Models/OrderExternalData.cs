/*
 * Generic wrapper whose payload is serialized under the JSON key data.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;

namespace Plugin.App.Models
{
    public class OrderExternalData<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
