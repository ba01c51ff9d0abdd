/*
 * Walks the machine's Uninstall key, in both registry views on 64-bit Windows, then the Uninstall
 * key of each HKEY_USERS subkey named S-1-…. ScanHive opens one such key, ReadProduct turns each
 * subkey into a ProductProperties, and ScanHive adds the user's name and SID before passing it to
 * AddItemCallback. Missing fields come from Windows Installer when the key name is a product code.
 * Errors are logged per entry and per hive, so one unreadable entry or hive does not stop the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using Windows.Management.Deployment;
using MelsaRa.Shared.Lib.Base.Logging;
using static MelsaRa.AppBuster.WinApp.Logic.MSI.ProductBuilder;

namespace MelsaRa.AppBuster.WinApp.Logic.MSI
{
    /// <summary>
    /// Reads the installed programs that Windows lists in the registry's Uninstall keys: the machine's,
    /// in the 64- and 32-bit views, and those of every user hive loaded under HKEY_USERS.
    /// </summary>
    public class SoftwarePackages
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Called once per program; the user list is null for a machine entry and holds the hive's user
        /// for a user entry.
        /// </summary>
        public Func<ProductProperties, List<PackageUserInformation_LORVAVIK>, bool> AddItemCallback { get; set; }

        /// <summary>
        /// Runs synchronously, so every callback has fired when it returns; machine entries come
        /// before user entries.
        /// </summary>
        public void ScanSoftwarePackagesFromRegistry()
        {
            // A 32-bit Windows has one view only, so the 64-bit view would list every entry twice.
            if (Globals.Is64BitOS)
                ScanHive(RegistryHive.LocalMachine, RegistryView.Registry64, UninstallKeyPath, null);
            // On 64-bit Windows this view reads the WOW6432Node entries of 32-bit installers.
            ScanHive(RegistryHive.LocalMachine, RegistryView.Registry32, UninstallKeyPath, null);

            using (RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
            {
                foreach (string sid in users.GetSubKeyNames())
                {
                    // Drops .DEFAULT; a key such as S-1-5-18_Classes also passes, and where it has
                    // no Uninstall key ScanHive returns without output.
                    if (sid.StartsWith("S-1-"))
                        ScanHive(RegistryHive.Users, RegistryView.Default, sid + "\\" + UninstallKeyPath, sid);
                }
            }
        }

        /// <summary>
        /// userSid is null for the machine hive and the SID for a user hive; it decides Username,
        /// UserSID and the user list.
        /// </summary>
        private void ScanHive(RegistryHive hive, RegistryView view, string uninstallKeyPath, string userSid)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey uninstallKey = baseKey.OpenSubKey(uninstallKeyPath))
                {
                    if (uninstallKey == null)
                        return;

                    // Looked up once per hive rather than per entry; machine entries get an empty
                    // name.
                    string username = userSid == null ? string.Empty : MultipleUserDATs.GetUsernameForSID(userSid);
                    foreach (string entryName in uninstallKey.GetSubKeyNames())
                    {
                        // This catch limits a failing entry to one log line; the outer one covers
                        // opening the hive and listing its subkeys.
                        try
                        {
                            using (RegistryKey entry = uninstallKey.OpenSubKey(entryName))
                            {
                                ProductProperties productProperties = ReadProduct(entry, entryName, hive, view, uninstallKeyPath);
                                if (productProperties == null)
                                    continue;

                                productProperties.Username = username;
                                productProperties.UserSID = userSid ?? string.Empty;
                                List<PackageUserInformation_LORVAVIK> packageUsers = userSid == null ? null
                                    : new List<PackageUserInformation_LORVAVIK> { new PackageUserInformation_LORVAVIK(userSid, PackageInstallState.Installed) };
                                AddItemCallback?.Invoke(productProperties, packageUsers);
                            }
                        }
                        catch (Exception ex)
                        {
                            Internals.Log?.Error("ScanSoftwarePackagesFromRegistry: " + entryName, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("ScanSoftwarePackagesFromRegistry: " + uninstallKeyPath, ex);
            }
        }

        /// <summary>The program an Uninstall entry describes, or null for an entry without a name or marked as a system component.</summary>
        private static ProductProperties ReadProduct(RegistryKey entry, string entryName, RegistryHive hive, RegistryView view, string uninstallKeyPath)
        {
            // entry is null when the subkey vanished after being listed; the null-conditional then
            // skips it instead of throwing.
            string displayName = entry?.GetValue("DisplayName") as string;
            // SystemComponent must be a DWORD of 1; a value of another type fails the int? cast
            // and counts as unset.
            if (string.IsNullOrWhiteSpace(displayName) || entry.GetValue("SystemComponent") as int? == 1)
                return null;

            // EstimatedSize is in kilobytes: 2048 becomes 2048 * 1024 = 2097152 bytes, and a
            // missing, zero or negative value gives 0; the ulong cast comes before the multiply,
            // so it cannot overflow int. Only Registry32 gives x32Bit; the Default view used for
            // user hives gives x64Bit.
            ProductProperties productProperties = new ProductProperties
            {
                Name = displayName,
                Publisher = entry.GetValue("Publisher") as string ?? string.Empty,
                Version = entry.GetValue("DisplayVersion") as string,
                Size = entry.GetValue("EstimatedSize") is int sizeKB && sizeKB > 0 ? (ulong)sizeKB * 1024 : 0,
                UninstallString = entry.GetValue("UninstallString") as string ?? string.Empty,
                DisplayIcon = entry.GetValue("DisplayIcon") as string ?? string.Empty,
                InstallLocation = entry.GetValue("InstallLocation") as string,
                ArchitectureType = view == RegistryView.Registry32 ? ArchitectureTypes.x32Bit : ArchitectureTypes.x64Bit
            };
            // Only text in exact year, month, day digit order parses; otherwise hasInstallDate
            // stays false and InstallDate holds DateTime's default.
            bool hasInstallDate = TryParseDate(entry.GetValue("InstallDate") as string, out productProperties.InstallDate);

            // A product-code key is completed from Windows Installer where the entry lacks fields.
            if (Guid.TryParse(entryName, out Guid productCode) && (!hasInstallDate || productProperties.Version == null || productProperties.Publisher.Length == 0))
            {
                // Called only when a date, version or publisher is missing, so complete entries
                // make no Windows Installer query.
                MsiApiWrapperHelper.MsiProductInfo msiInfo = MsiApiWrapperHelper.GetMsiProductInfo(productCode);
                if (productProperties.Publisher.Length == 0)
                    productProperties.Publisher = msiInfo.Publisher ?? string.Empty;
                if (productProperties.Version == null && !string.IsNullOrEmpty(msiInfo.Version))
                    productProperties.Version = msiInfo.Version;
                if (!hasInstallDate)
                    hasInstallDate = TryParseDate(msiInfo.InstallDate, out productProperties.InstallDate);
            }
            // Last resort: the time the entry's key was last written, in the same hive and view.
            if (!hasInstallDate)
                productProperties.InstallDate = RegAPIWrapper.GetRegKeyLastWriteTime(view, hive, uninstallKeyPath + "\\" + entryName);
            return productProperties;
        }

        /// <summary>Reads a yyyyMMdd date, as Windows stores InstallDate.</summary>
        private static bool TryParseDate(string text, out DateTime date)
        {
            // The invariant culture keeps the user's locale out of parsing; null text gives false.
            return DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
    }
}
