/*
 * Exposes a fixed integer version number through a read-only property.
 */
namespace RenreRen.Common
{
    public static class VersionProvider
    {
        public static int Version => 87;
    }
}
