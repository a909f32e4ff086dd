/*
 * Maps container names to full paths under a RenreRen folder in CommonApplicationData. The request
 * file path is that container path with ".p10" appended, so the container and its request sit side
 * by side.
 */
using System.IO;

namespace RenreRen.CryptoAPI.Behaviour
{
    public class VipNetBehaviour : ICryptoBehaviour
    {
        private const string RENREREN_FOLDER = "RenreRen";

        /// <summary>
        /// Returns a full path under CommonApplicationData\RenreRen. The folder is created on first
        /// use.
        /// </summary>
        public string GetContainerName(string containerName)
        {
            string folderPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), RENREREN_FOLDER);

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            return Path.Combine(folderPath, containerName);
        }

        public string GetRequestFilePath(string containerName)
        {
            // This calls GetContainerName, so it also creates the folder when missing. For
            // example, "key1" becomes …\RenreRen\key1.p10.
            return GetContainerName(containerName) + ".p10";
        }
    }
}
