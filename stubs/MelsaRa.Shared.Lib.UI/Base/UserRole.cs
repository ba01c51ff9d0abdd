// Stand-in for the maker's shared library (MelsaRa.Shared.Lib): the role of the user running the program.
using System.Security.Principal;

namespace MelsaRa.Shared.Lib.Base.Security
{
    public static class UserRole
    {
        /// <summary>Whether the process runs as an administrator; false where Windows can't tell.</summary>
        public static bool IsAdministrator
        {
            get
            {
                try
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
