/*
 * Settings for poved history requests, added on top of the base fields.
 */
namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models
{
    public class FssPovedHistoryRequestInfo : FssAdditionalInfoBase
    {
        public string RequestId { get; set; }

        public string Software { get; set; }

        public string SoftwareVersion { get; set; }

        /// <summary>
        /// Keeps 1.1 unless the settings set SpecVersion.
        /// </summary>
        public string SpecVersion { get; set; } = "1.1";
    }
}
