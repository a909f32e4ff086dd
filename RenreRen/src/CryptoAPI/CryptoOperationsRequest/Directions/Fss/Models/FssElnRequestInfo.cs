/*
 * Holds ELN request settings parsed from additionalData: the base fields plus LnNum, Snils and a
 * format version.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models
{
    public class FssElnRequestInfo : FssAdditionalInfoBase
    {
        public string LnNum { get; set; }

        public string Snils { get; set; }
        public decimal? FormatVersion { get; set; }

        public bool IsNewFormat()
        {
            return FormatVersion >= 2.0m;
        }

        public static FssElnRequestInfo ReadFrom(object additionalData)
        {
            if (!(additionalData is JObject jObject))
            {
                // A JObject is converted directly; any other value is turned into text with
                // ToString and parsed as JSON.
                return JsonConvert.DeserializeObject<FssElnRequestInfo>(additionalData.ToString());
            }

            return jObject.ToObject<FssElnRequestInfo>();
        }
    }
}
