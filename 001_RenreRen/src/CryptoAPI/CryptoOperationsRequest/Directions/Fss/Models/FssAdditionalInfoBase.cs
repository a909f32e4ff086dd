using System;
using Newtonsoft.Json;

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
    }
}
