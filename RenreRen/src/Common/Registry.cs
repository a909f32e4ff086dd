/*
 * Reads the Windows registry through advapi32 P/Invoke so the caller picks the 32-bit or 64-bit
 * registry view with a WOW64 flag in the access mask. GetKeyNames opens a key, asks
 * RegQueryInfoKey for its subkey count, then enumerates the names with RegEnumKeyEx. GetRegKey64
 * opens a key and reads one value as text. Both methods close the handle in a finally block
 * whenever opening produced a non-zero handle. A key that cannot be opened yields null instead of
 * an exception.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace RenreRen.Common
{
    /// <summary>Константы HKEY для доступа к реестру.</summary>
    public sealed class RegistryConst
    {
        /// <summary>
        /// The private constructor prevents instances; only the static members are used.
        /// </summary>
        private RegistryConst()
        {
        }

        /// <summary>Раздел реестра содержит параметры операционной системы, например, драйверы устройств и сетевые адаптеры. Параметры действуют для всех пользователей.</summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(2147483650u);

        /// <summary>
        /// This is the Win32 success code that every native status here is compared against.
        /// </summary>
        internal static int ERROR_SUCCESS = 0;
    }

    internal class RegistryUtility
    {
        /// <summary>
        /// No CharSet is given, so the ANSI entry point is bound and the subkey path is marshalled
        /// as ANSI text. Handles travel as int throughout this class.
        /// </summary>
        [DllImport("Advapi32.dll")]
        private static extern uint RegOpenKeyEx(UIntPtr hKey, String lpSubKey, uint ulOptions, int samDesired,
            out int phkResult);

        [DllImport("Advapi32.dll")]
        private static extern uint RegCloseKey(int hKey);

        /// <summary>
        /// lpcbData is a byte count on input and output. With the default ANSI binding, the data
        /// arrives as narrow characters in the StringBuilder.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int RegQueryValueEx(int hKey, string lpValueName, int lpReserved, ref uint lpType,
            StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// Only the subkey and value counts are wanted. Every other optional argument is
        /// IntPtr.Zero, which tells the API to skip that output.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int RegQueryInfoKey(
            int hkey,
            StringBuilder lpClass,
            IntPtr lpcbClass,
            IntPtr lpReserved,
            out uint lpcSubKeys,
            IntPtr lpcbMaxSubKeyLen,
            IntPtr lpcbMaxClassLen,
            out uint lpcValues,
            IntPtr lpcbMaxValueNameLen,
            IntPtr lpcbMaxValueLen,
            IntPtr lpcbSecurityDescriptor,
            IntPtr lpftLastWriteTime);


        /// <summary>
        /// lpcbName is the buffer size in characters on input and the length of the returned name
        /// on output, so it must be reset before each call.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegEnumKeyEx(
            int hKey,
            uint index,
            StringBuilder lpName,
            ref uint lpcbName,
            IntPtr reserved,
            IntPtr lpClass,
            IntPtr lpcbClass,
            out long lpftLastWriteTime);

        /// <summary>
        /// This overload always reads from the 64-bit view.
        /// </summary>
        public static string GetRegKey64(UIntPtr inHive, String inKeyName, String inPropertyName)
        {
            return GetRegKey64(inHive, inKeyName, RegistryUtility.RegSAM.WOW64_64Key, inPropertyName);
        }

        /// <summary>
        /// This overload always enumerates the 64-bit view.
        /// </summary>
        public static String[] GetKeyNames64(UIntPtr inHive, String inKeyName)
        {
            return GetKeyNames(inHive, inKeyName, RegistryUtility.RegSAM.WOW64_64Key);
        }

        /// <summary>
        /// The access mask combines QueryValue, Read and the chosen view flag.
        /// </summary>
        public static String[] GetKeyNames(UIntPtr inHive, String inKeyName, RegistryUtility.RegSAM in32or64key)
        {
            long status = 0;
            // result stays null when the open fails, when the count query fails, or when the key
            // has no subkeys.
            string[] result = null;
            int regkey = 0;
            try
            {
                // The Read mask already includes QueryValue. The view flag selects the 32-bit or
                // 64-bit registry.
                status = RegistryUtility.RegOpenKeyEx(inHive, inKeyName, 0, (int) RegSAM.QueryValue | (int) in32or64key | (int) RegSAM.Read, out regkey);
                if (RegistryConst.ERROR_SUCCESS == status)
                {
                    uint subKeyCount, valueCount;

                    status = RegQueryInfoKey(regkey,
                        null,
                        System.IntPtr.Zero,
                        System.IntPtr.Zero,
                        out subKeyCount,
                        System.IntPtr.Zero,
                        System.IntPtr.Zero,
                        out valueCount,
                        System.IntPtr.Zero,
                        System.IntPtr.Zero,
                        System.IntPtr.Zero,
                        System.IntPtr.Zero);

                    // A key with zero subkeys returns null, not an empty array.
                    if (RegistryConst.ERROR_SUCCESS == status && subKeyCount > 0)
                    {
                        result = new string[subKeyCount];
                        StringBuilder keyName = new StringBuilder();
                        // i advances only after a successful read. At the first failing index the
                        // loop stops and the remaining slots stay null. For example, 3 subkeys
                        // where index 2 fails gives [a, b, null].
                        for (UInt32 i = 0; i < subKeyCount;)
                        {
                            keyName = new StringBuilder(1024);
                            Int64 ftLastWrite;
                            // This is reset every pass because RegEnumKeyEx overwrites it with the
                            // length of the name it read.
                            UInt32 keyLength = 1024;

                            status = RegEnumKeyEx(regkey,
                                i,
                                keyName,
                                ref keyLength,
                                System.IntPtr.Zero,
                                System.IntPtr.Zero,
                                System.IntPtr.Zero,
                                out ftLastWrite);

                            if (RegistryConst.ERROR_SUCCESS != status)
                                break;

                            result[i++] = keyName.ToString();
                        }
                    }
                }
            }
            finally
            {
                // The finally block runs even when an exception escapes, so an opened handle is
                // released on every path.
                if (0 != regkey)
                {
                    status = RegistryUtility.RegCloseKey(regkey);
                }
            }

            return result;
        }

        /// <summary>
        /// Opens the key with QueryValue plus the view flag, reads up to 1024 bytes of the named
        /// value, and returns the builder's text.
        /// </summary>
        public static string GetRegKey64(UIntPtr inHive, String inKeyName, RegSAM in32or64key, String inPropertyName)
        {
            int regkey = 0;
            try
            {
                uint status = RegOpenKeyEx(inHive, inKeyName, 0, (int) RegSAM.QueryValue | (int) in32or64key, out regkey);
                if (status != RegistryConst.ERROR_SUCCESS)
                {
                    return null;
                }

                uint valueType = 0;
                // The 1024-byte size matches the builder capacity, so the ANSI data cannot overrun
                // it.
                uint dataSize = 1024;
                StringBuilder stringBuilder = new StringBuilder(1024);
                // The status of this call is not examined. The method returns whatever text the
                // builder holds afterwards.
                RegistryUtility.RegQueryValueEx(regkey, inPropertyName, 0, ref valueType, stringBuilder, ref dataSize);
                return stringBuilder.ToString();
            }
            finally
            {
                if (0 != regkey)
                {
                    RegistryUtility.RegCloseKey(regkey);
                }
            }
        }

        /// <summary>
        /// These are access-mask bits for RegOpenKeyEx. WOW64_64Key and WOW64_32Key select the
        /// registry view and are OR-ed with the access rights. Read and Execute share the value
        /// 131097.
        /// </summary>
        public enum RegSAM
        {
            QueryValue = 1,
            SetValue = 2,
            CreateSubKey = 4,
            EnumerateSubKeys = 8,
            Notify = 16,
            CreateLink = 32,
            WOW64_32Key = 512,
            WOW64_64Key = 256,
            WOW64_Res = 768,
            Read = 131097,
            Write = 131078,
            Execute = 131097,
            AllAccess = 983103
        }
    }
}
