/*
 * Maps collected product data onto a Response.Product. One overload merges registry properties
 * with version and catalogue details, raising the stored latest versions to at least the installed
 * one. The other copies the properties alone and allows uninstalling only for SYSTEM-owned
 * products. Both overloads derive the product GUID and the uninstallable flag from the uninstall
 * command line.
 */
using System;

namespace MelsaRa.AppBuster.WinApp.Logic.MSI
{
    public static class ProductBuilder
    {
        /// <summary>
        /// Returns the text from the first '{' through the first '}', braces included. For
        /// "MsiExec.exe /X{AB-CD}", begin is 14 and end is 20, so Substring(14, 7) gives "{AB-CD}".
        /// It returns "" when either brace is missing or the closing brace comes first.
        /// </summary>
        private static string GetProductGuidFromUninstallString(string uninstallString)
        {
            if (string.IsNullOrWhiteSpace(uninstallString)) return "";
            try
            {
                var begin = uninstallString.IndexOf('{');
                var end = uninstallString.IndexOf('}');
                if (begin == -1 || end == -1) return "";
                if (end < begin) return "";
                return uninstallString.Substring(begin, end - begin + 1);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex);
            }

            return "";
        }

        /// <summary>
        /// Matches case-insensitively through ToUpper, so "MsiExec.exe /X{...}" and "msiexec /x
        /// ..." both count as MSI uninstall commands.
        /// </summary>
        private static bool IsUninstallable(string uninstallString)
        {
            return !string.IsNullOrWhiteSpace(uninstallString) && uninstallString.ToUpper().Contains("MSIEXEC");
        }

        public enum ArchitectureTypes
        {
            x64Bit,
            x32Bit
        }
        /// <summary>
        /// The version fields of productInfos are changed in place before being copied, so the
        /// caller's object also ends up with the raised values. The Username is looked up afresh
        /// from the console session on every call.
        /// </summary>
        public static Response.Product Do(ProductProperties productProperties,ProductInfos productInfos)
        {
            bool ParseSuccess(string value, ref System.Version version)
            {
                var result = System.Version.TryParse(value, out var productVersion);
                version = productVersion;
                return result;
            }
            System.Version installedVersion = null;
            System.Version lastMinorUpdateVersion = null;
            System.Version lastVersion = null;
            var installedVersionParse = ParseSuccess(productInfos.InstalledVersion, ref installedVersion);
            // TryParse leaves the out value null on failure, so an empty or unparseable string is
            // treated as an unknown version below.
            var lastMinorUpdateVersionParse = System.Version.TryParse(productInfos.LastMinorUpdateVersion, out lastMinorUpdateVersion);
            var lastVersionParse = System.Version.TryParse(productInfos.LastVersion, out lastVersion);

            if(installedVersionParse)
            {
                // If the installed version parses and the stored value is unknown or lower, the
                // installed string replaces it. For example, installed "2.1" with a last minor
                // version of "2.0" becomes "2.1", while "3.0" is kept.
                if (lastMinorUpdateVersion == null || (lastMinorUpdateVersionParse && lastMinorUpdateVersion < installedVersion))
                {
                    productInfos.LastMinorUpdateVersion = productInfos.InstalledVersion;
                }

                // The same rule applies to LastVersion, so a product never reports a latest
                // version below what is already installed.
                if (lastVersion == null || (lastVersionParse && lastVersion < installedVersion))
                {
                    productInfos.LastVersion = productInfos.InstalledVersion;
                }
            }
            // Publisher falls back to the catalogue's CompanyName only when the registry publisher
            // is null, empty or whitespace.
            Response.Product product = new Response.Product()
            {
                Name = productProperties.Name,
                Descrition = productInfos.ShortDescription,
                Publisher = string.IsNullOrWhiteSpace(productProperties.Publisher)
                    ? productInfos.CompanyName
                    : productProperties.Publisher,
                Size = productProperties.Size,
                Version = productInfos.InstalledVersion,
                Category = productInfos.Category,
                LastVersion = productInfos.LastVersion,
                LastMinorUpdateVersion = productInfos.LastMinorUpdateVersion,
                UpdateAvailable = productInfos.IsUpdateAvailable,
                InstallDate = productProperties.InstallDate,
                Username = MultipleUserDATs.GetCurrentUsername(),
                Uninstallable = IsUninstallable(productProperties.UninstallString),
                ProductGuid = GetProductGuidFromUninstallString(productProperties.UninstallString),
                RemoveErrorCode = productProperties.RemoveErrorCode,
                LastRemoveErrorTime = productProperties.LastRemoveErrorTime
            };
            return product;

    }

        /// <summary>
        /// Copies the registry properties straight across, with no catalogue data, so description,
        /// category and update fields keep the Product defaults. Uninstallable requires both an MSI
        /// uninstall command and a Username equal to "SYSTEM" in any letter case.
        /// </summary>
        public static Response.Product Do(ProductProperties productProperties)
        {

            Response.Product product = new Response.Product()
            {
                Name = productProperties.Name,
                Publisher = productProperties.Publisher,
                Size = productProperties.Size,
                Version = productProperties.Version,
                InstallDate = productProperties.InstallDate,
                Username = productProperties.Username,
                UserSID = productProperties.UserSID,
                Uninstallable = IsUninstallable(productProperties.UninstallString) && productProperties.Username.ToUpper() == "SYSTEM",
                ProductGuid = GetProductGuidFromUninstallString(productProperties.UninstallString),
                RemoveErrorCode = productProperties.RemoveErrorCode,
                LastRemoveErrorTime = productProperties.LastRemoveErrorTime
            };
            return product;

        }

        /// <summary>
        /// Catalogue data for one product. Version fields are strings that may not parse, and Do
        /// may overwrite the last-version fields.
        /// </summary>
        public class ProductInfos
        {
            public bool IsUpdateAvailable = false;
            public string InstalledVersion = string.Empty;
            public string LastMinorUpdateVersion = string.Empty;
            public string LastVersion = string.Empty;
            public string ShortDescription = string.Empty;
            public string CompanyName = string.Empty;
            public string Category = string.Empty;
        }

        /// <summary>
        /// Properties of one installed product as gathered from the system. Most strings default to
        /// empty, while Version and InstallLocation start null.
        /// </summary>
        public class ProductProperties
        {
            public string Username = string.Empty;
            public string UserSID = string.Empty;
            public string Name = string.Empty;
            public string Publisher = string.Empty;
            public ulong Size = 0;
            public string Version;
            public DateTime InstallDate;
            public int RequestId;
            public ArchitectureTypes ArchitectureType;
            public int LocaleId;
            public string AboutLink = string.Empty;
            public string Contact = string.Empty;
            public string HelpLink = string.Empty;
            public string HelpTelephone = string.Empty;
            public string UpdateLink = string.Empty;
            public string UninstallString = string.Empty;
            public string DisplayIcon = string.Empty;
            public int RemoveErrorCode = 0;
            public DateTime LastRemoveErrorTime = DateTime.MinValue;
            public string InstallLocation = null;
        }
    }
}
