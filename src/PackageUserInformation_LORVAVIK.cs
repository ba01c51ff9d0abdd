using Windows.Management.Deployment;

namespace MelsaRa.AppBuster.WinApp
{
    /// <summary>
    /// A user a package is installed for, with its install state; filled from Windows or given directly.
    /// </summary>
    public class PackageUserInformation_LORVAVIK
    {
        public string UserSecurityId { get; set; }
        public PackageInstallState InstallState { get; set; }

        public PackageUserInformation_LORVAVIK(PackageUserInformation packageUserInformation)
            : this(packageUserInformation.UserSecurityId, packageUserInformation.InstallState)
        {
        }

        public PackageUserInformation_LORVAVIK(string userSecurityId, PackageInstallState installState)
        {
            UserSecurityId = userSecurityId;
            InstallState = installState;
        }
    }
}
