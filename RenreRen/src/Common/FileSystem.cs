/*
 * Returns the folder that holds the executing assembly. The path is computed on the first read of
 * ModuleFolderPath and cached afterwards. It is recomputed only while the cached value is null or
 * empty.
 */
using System.IO;
using System.Reflection;

namespace RenreRen.Common
{
    public static class FileSystem
    {
        private static string _moduleFolderPath;

        public static string ModuleFolderPath
        {
            get
            {
                if (string.IsNullOrEmpty(_moduleFolderPath))
                {
                    _moduleFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }

                return _moduleFolderPath;
            }
        }
    }
}
