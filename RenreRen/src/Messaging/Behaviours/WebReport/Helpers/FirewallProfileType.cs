namespace RenreRen.Messaging.Behaviours.WebReport.Helpers
{
    /// <summary>
    /// Профили брандмауэра Windows (значения NET_FW_PROFILE_TYPE2).
    /// </summary>
    public enum FirewallProfileType
    {
        Domain = 1,
        Private = 2,
        Public = 4
    }
}
