/*
 * Provider name and type pair; provName is marshalled as a BSTR, and ToString prints it as "type -
 * name".
 */
using System.Runtime.InteropServices;

namespace RenreRen.CryptoAPI
{
    public struct TCL_PROV_INFO
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string provName;
        public uint provType;

        public override string ToString()
        {
            return string.Format("{0} - {1}", provType, provName);
        }
    }
}
