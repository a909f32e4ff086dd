/*
 * Leaves the container name unchanged and places the request file at <name>.p10 in the system temp
 * folder.
 */
using System.IO;

namespace RenreRen.CryptoAPI.Behaviour
{
    public class CryptoProBehaviour : ICryptoBehaviour
    {
        public string GetContainerName(string containerName)
        {
            return containerName;
        }

        public string GetRequestFilePath(string containerName)
        {
            return Path.Combine(Path.GetTempPath(), containerName + ".p10");
        }
    }
}
