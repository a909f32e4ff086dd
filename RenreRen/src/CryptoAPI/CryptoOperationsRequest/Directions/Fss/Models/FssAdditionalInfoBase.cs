using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models
{
    /// <summary>
    /// Fields shared by every kind of submission. ProductGuid is read from the JSON key
    /// "AbonentId".
    /// </summary>
    public abstract class FssAdditionalInfoBase
    {
        [JsonProperty("AbonentId")]
        public Guid ProductGuid { get; set; }

        public string FssRegNum { get; set; }

        /// <summary>
        /// Reads the settings from a file's additional data: a parsed JObject or JSON text.
        /// </summary>
        public static T Read<T>(object additionalData) where T : FssAdditionalInfoBase
        {
            return additionalData is JObject jObject
                ? jObject.ToObject<T>()
                : JsonConvert.DeserializeObject<T>(additionalData.ToString());
        }
    }
}
