/*
 * Downloads a zipped certificate named after the given id from the configured update server,
 * unpacks it, and installs <id>.cer into the address book store through CryptoEngine. All work
 * happens in a fresh temporary folder, which is deleted in the finally block whether installation
 * succeeds or fails.
 */
using System;
using System.IO;
using System.Net;
using RenreRen.Common;

namespace RenreRen.CryptoAPI.Certificates
{
    public static class CertificateProvider
    {
        public static void DownloadAndSetupCert(string certName)
        {
            string folderForFile = Utils.CreateTempFolder();

            try
            {
                string certFileName = certName + ".cer.zip";

                string localFilePath = Path.Combine(folderForFile, certFileName);

                string uriAddress = WebSocketSettings.Default.UpdateServer + "/DalneLiaUpdate/Individual/dictionaryes/certificates/" + certFileName;

                using (var client = new WebClient())
                {
                    client.DownloadFile(uriAddress, localFilePath);
                }

                // The install step below expects <certName>.cer directly inside the extraction
                // folder, at the archive root.
                ZipUtil.Uncompress(localFilePath, folderForFile);

                CryptoEngine.SetCertToStore(Path.Combine(folderForFile, certName + ".cer"), TCL_Store.ADDRESSBOOK_STORE);
            }
            catch (Exception ex)
            {
                // Any failure, including a download error, is rethrown as a plain Exception that
                // carries the id and the message. The original exception is not attached as
                // InnerException.
                throw new Exception($"В процессе установки сертификата (SKID:{certName}) произошла ошибка: {ex.Message}");
            }
            finally
            {
                Utils.TryDeleteFolder(folderForFile);
            }
        }
    }
}
