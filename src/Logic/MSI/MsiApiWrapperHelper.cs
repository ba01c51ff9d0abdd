/*
 * Reads five Windows Installer properties of one installed product and bundles them into an
 * MsiProductInfo. The public method formats the GUID once per property and makes one native query
 * per property through the private overload. That overload turns any failure into an empty string,
 * so an unknown product code yields a value whose IsEmpty is true.
 */
using System;
using System.Text;

namespace MelsaRa.AppBuster.WinApp.Logic.MSI
{
    public static class MsiApiWrapperHelper
    {
        private const string MsiProductNameProperty = "ProductName";
        private const string MsiPublisherProperty = "Publisher";
        private const string MsiVersionProperty = "VersionString";
        private const string MsiInstallDateProperty = "InstallDate";
        private const string MsiLanguageProperty = "Language";

        public static MsiProductInfo GetMsiProductInfo(System.Guid programCode)
        {
            return new MsiProductInfo
            {
                ProductName = GetMsiProductInfo(programCode.ToString(), MsiProductNameProperty),
                Publisher = GetMsiProductInfo(programCode.ToString(), MsiPublisherProperty),
                Version = GetMsiProductInfo(programCode.ToString(), MsiVersionProperty),
                InstallDate = GetMsiProductInfo(programCode.ToString(), MsiInstallDateProperty),
                Language = GetMsiProductInfo(programCode.ToString(), MsiLanguageProperty)

            };
        }


        /// <summary>
        /// Guid.ToString() gives the hyphenated form without braces, so braces are added before the
        /// call. iLength passes the 256-character buffer size, and any nonzero status returns
        /// string.Empty instead of whatever the buffer holds.
        /// </summary>
        private static string GetMsiProductInfo(string produktCode, string attribute)
        {

            Int32 iLength = 256;
            StringBuilder sbValueBuffer = new StringBuilder(iLength);
            if (NativeMethods.MsiGetProductInfo("{" + produktCode + "}", attribute, sbValueBuffer, ref iLength) != 0) return string.Empty;
            return sbValueBuffer.ToString().Trim();
        }

        public struct MsiProductInfo
        {
            public string ProductName;
            public string Version;
            public string Publisher;
            public string InstallDate;
            public string Language;

            /// <summary>
            /// True only when all five fields are null, empty or whitespace, which is the case
            /// whenever every property query failed.
            /// </summary>
            public bool IsEmpty => string.IsNullOrWhiteSpace(ProductName) &&
                                   string.IsNullOrWhiteSpace(Version) &&
                                   string.IsNullOrWhiteSpace(Publisher) &&
                                   string.IsNullOrWhiteSpace(InstallDate) &&
                                   string.IsNullOrWhiteSpace(Language);
        }

    }
}
