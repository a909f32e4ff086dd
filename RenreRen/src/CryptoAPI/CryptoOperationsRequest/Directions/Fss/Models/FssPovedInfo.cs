/*
 * Poved settings, carrying only the base ProductGuid and FssRegNum fields.
 */
namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models
{
    public class FssPovedInfo : FssAdditionalInfoBase
    {
    }
}
