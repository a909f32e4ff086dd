/*
 * Restarts the Windows Forms application once after installation when the per-user NeedReboot
 * registry value is "1". A missing key or value causes no restart. Any registry error is only
 * logged and never propagated.
 */
using Microsoft.Win32;
using System;


namespace RenreRen.Common
{
    public static class AppRestarter
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public static void RebootAfterInstalling()
        {
            try
            {
                var registryRoot = Registry.CurrentUser;
                // The key is opened writable because the flag is reset below. OpenSubKey returns
                // null for a missing key, and the null-conditional calls turn that into "no
                // restart".
                using (var regKey = registryRoot.OpenSubKey("Software\\Wow6432Node\\RenreRen", true))
                {
                    if (regKey?.GetValue("NeedReboot")?.ToString() == "1")
                    {
                        // The flag is reset before Restart so the relaunched process reads "0" and
                        // does not restart again.
                        regKey.SetValue("NeedReboot", "0");
                        _logger.Info("обязательный перезапуск плагина после установки");
                        System.Windows.Forms.Application.Restart();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Ошибка при обращении к реестру. {ex.Message}");
            }
        }
    }
}
