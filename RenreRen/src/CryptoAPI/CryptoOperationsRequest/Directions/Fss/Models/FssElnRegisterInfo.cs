/*
 * Holds ELN register settings read from additionalData, adding a format version to the base
 * fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models
{
    public class FssElnRegisterInfo : FssAdditionalInfoBase
    {
        public decimal? FormatVersion { get; set; }

        public bool IsNewFormat()
        {
            // This is a lifted comparison on a nullable value: null gives false, 2.0 gives true
            // and 1.5 gives false.
            return FormatVersion >= 2.0m;
        }

        public static FssElnRegisterInfo ReadFrom(object additionalData)
        {
            if (!(additionalData is JObject jObject))
            {
                return JsonConvert.DeserializeObject<FssElnRegisterInfo>(additionalData.ToString());
            }

            return jObject.ToObject<FssElnRegisterInfo>();
        }
    }
}
