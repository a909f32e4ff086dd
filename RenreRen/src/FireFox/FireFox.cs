/*
 * Finds the directories where Firefox is installed and places its autoconfig and policy files
 * there. GetInstallationDirs reads the install path from three registry views: the Wow6432Node
 * key, the plain key, and a 64-bit read through RegistryUtility. SetupAutoConfigFiles adds a
 * Firefox folder under LocalApplicationData to that list and runs SetupAutoConfigFilesInternal on
 * each directory. That method extracts the bundled autoconfig.zip, copies policies.json into
 * distribution, and clears every profile's startupCache. IsRunning is independent and only
 * inspects running processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using RenreRen.Common;

namespace RenreRen.FireFox
{
    public static class FireFox
    {
        /// <summary>
        /// Walks HKLM\keyPath, then its first subkey in GetSubKeyNames order (usually a version),
        /// then that key's Main subkey, and returns the "Install Directory" value as a string; any
        /// missing or empty level yields null.
        /// </summary>
        private static string GetInstallationDir(string keyPath)
        {
            using (var base_reg_key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (base_reg_key == null || base_reg_key.SubKeyCount < 1)
                    return null;

                // Only the first listed subkey is examined, so when several versions are
                // registered, the others are not looked at.
                using (var new_reg_key = base_reg_key.OpenSubKey(base_reg_key.GetSubKeyNames().First()))
                {
                    if (new_reg_key == null || new_reg_key.SubKeyCount < 1)
                        return null;

                    using (var install_reg_key = new_reg_key.OpenSubKey("Main"))
                    {
                        if (install_reg_key == null || install_reg_key.ValueCount < 1)
                            return null;
                        // The null-conditional turns a missing value into null rather than an
                        // exception.
                        return install_reg_key.GetValue("Install Directory")?.ToString();
                    }
                }
            }
        }


        /// <summary>
        /// Путь установки Firefox из 64-х битного реестра
        /// </summary>
        /// <returns>Если не найдено, то null</returns>
        private static string GetInstallationDirX64()
        {
            // This is the same lookup as GetInstallationDir but done through RegistryUtility; a
            // null or empty list of subkey names means nothing was found.
            var regKeys = RegistryUtility.GetKeyNames64(RegistryConst.HKEY_LOCAL_MACHINE, 
                "SOFTWARE\\Mozilla\\Mozilla Firefox\\");
            if (regKeys == null || regKeys.Length == 0)
                return null;

            // The first returned subkey is used, just as in GetInstallationDir.
            var fullKeyName = "SOFTWARE\\Mozilla\\Mozilla Firefox\\"+regKeys[0]+"\\Main\\";
            return RegistryUtility.GetRegKey64(RegistryConst.HKEY_LOCAL_MACHINE, 
                fullKeyName, "Install Directory");
        }

        /// <summary>
        /// Путь установки Firefox.
        /// </summary>
        public static List<string> GetInstallationDirs()
        {
            // The order of entries follows the order of the lookups: Wow6432Node, plain key, then
            // the 64-bit read.
            var installationDirs = new List<string>();

            var dir = GetInstallationDir("SOFTWARE\\Wow6432Node\\Mozilla\\Mozilla Firefox\\");
            if (!string.IsNullOrWhiteSpace(dir))
            {
                installationDirs.Add(dir);
            }
            dir = GetInstallationDir("SOFTWARE\\Mozilla\\Mozilla Firefox\\");
            if (!string.IsNullOrWhiteSpace(dir))
            {
                installationDirs.Add(dir);
            }
            dir = GetInstallationDirX64();
            if (!string.IsNullOrWhiteSpace(dir))
            {
                installationDirs.Add(dir);
            }

            // Distinct uses ordinal, case-sensitive string equality, so the same path reported by
            // both the plain and 64-bit lookups collapses to one entry, while paths differing only
            // in case or a trailing backslash stay separate.
            return installationDirs.Distinct().ToList();
        }

        /// <summary>
        /// Проверяет запущен ли Firefox.
        /// </summary>
        public static bool IsRunning()
        {
            // Matches the process name exactly and case-sensitively, without the .exe extension;
            // it is true if at least one such process exists.
            return Process.GetProcesses().Any(i => i.ProcessName == "firefox");
        }

        /// <summary>
        /// Устанавливает политики, по которым плагин будет работать в Firefox.
        /// </summary>
        public static bool SetupAutoConfigFiles()
        {
            // Starts true and is AND-ed with each directory's result below.
            var installed = true;
            try
            {
                var installationDirs = GetInstallationDirs();
                // When the registry yields nothing, the method returns before the
                // LocalApplicationData folder is added, so that folder is only set up when Firefox
                // was found.
                if (installationDirs.Count == 0)
                    return false;

                //для работы в Windows 10 надо скопироать файлы в AppData, т.к. уже не работает запись в 
                //папку установки Firefox
                var appDataInstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mozilla Firefox");
                // This is an exact string comparison, so a registry path that differs only in case
                // still adds a second entry.
                if (installationDirs.Any(i => i == appDataInstallDir) == false)
                {
                    installationDirs.Add(appDataInstallDir);
                }

                // Every directory is set up; true only when each of them succeeded.
                foreach (var installDir in installationDirs)
                {
                    if (Directory.Exists(installDir) == false)
                        Directory.CreateDirectory(installDir);

                    // The non-short-circuit &= still calls the setup for the remaining directories
                    // after one returns false.
                    installed &= SetupAutoConfigFilesInternal(installDir);
                }
            }
            catch
            {
                // An exception, for example from CreateDirectory, stops processing of the
                // remaining directories and reports false.
                return false;
            }

            return installed;
        }

        /// <summary>
        /// Установка политик, которые будет использовать FireFox
        /// </summary>
        /// <param name="installDir"></param>
        /// <returns></returns>
        private static bool SetupAutoConfigFilesInternal(string installDir)
        {
            try
            {
                //1. Распаковать в папку установки файлы из архива FireFox\autoconfig.zip
                //2. Скопировать в папку установки distribution\policies.json из папки FireFox\policies.json
                var targetAutoConfigFile = string.Format(Path.Combine(FileSystem.ModuleFolderPath, "FireFox\\autoconfig.zip"));
                // Without the archive nothing is written, including policies.json.
                if (File.Exists(targetAutoConfigFile) == false)
                    return false;

                //autoconfig.cfg
                using (var zip = new Ionic.Zip.ZipFile(targetAutoConfigFile))
                {
                    // Files from the archive replace existing ones without prompting.
                    zip.ExtractAll(installDir, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                }

                //policies.json
                var targetDir = Path.Combine(installDir, "distribution");
                if (Directory.Exists(targetDir) == false)
                {
                    Directory.CreateDirectory(targetDir);
                }

                var jsonFile = Path.Combine(targetDir, "policies.json");
                // An existing policies.json is kept as is, unlike the archive contents, which are
                // always overwritten.
                if (File.Exists(jsonFile) == false)
                {
                    File.Copy(Path.Combine(FileSystem.ModuleFolderPath, "FireFox\\policies.json"), jsonFile);
                }

                // This runs once per install directory, so later calls usually find no cache left
                // to delete.
                DeleteStartupCache();
            }
            catch
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Deletes the startupCache folder inside each entry under
        /// LocalApplicationData\Mozilla\Firefox\Profiles; all errors are swallowed, and a failed
        /// delete in one profile does not stop the others.
        /// </summary>
        private static void DeleteStartupCache()
        {
            // removing startupCache folders if exists
            try
            {
                var appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (String.IsNullOrEmpty(appdata))
                    return;

                var targetDir = Path.Combine(appdata, "Mozilla/Firefox/Profiles");
                if (!Directory.Exists(targetDir))
                    return;

                // Files are included here too, but for them the startupCache path below never
                // exists, so they are skipped.
                var firefoxProfiles = Directory.GetFileSystemEntries(targetDir);
                foreach (var profilePath in firefoxProfiles)
                {
                    var startupCachePath = Path.Combine(profilePath, "startupCache");
                    if (Directory.Exists(startupCachePath))
                    {
                        try { Directory.Delete(startupCachePath, true); } catch { }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
