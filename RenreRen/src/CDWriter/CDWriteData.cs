/*
 * Carries a registry file name and a list of container names.
 */
namespace RenreRen.CDWriter
{
    public class CDWriteData
    {
        public string RegFileName { get; set; }
        public string[] ContainerNames { get; set; }
    }
}
