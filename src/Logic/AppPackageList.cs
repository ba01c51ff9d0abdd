/*
 * Builds the list of installed applications shown by the main window. Store packages come from
 * PackageManager: for every user when the process runs as administrator, otherwise for the current
 * user only. Desktop programs come afterwards from a registry scan through SoftwarePackages. Each
 * source has its own AddItem overload. Store packages are grouped by family name and desktop
 * programs by exact display name, so one entry can hold several installed packages. Init must run
 * first, because it stores the window used for progress reports and the current user's SID that
 * both overloads compare against.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Windows.Management.Deployment;
using MelsaRa.AppBuster.WinApp.Logic.MSI;
using static MelsaRa.AppBuster.WinApp.Logic.MSI.ProductBuilder;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.AppBuster.WinApp.Logic
{
    /// <summary>
    /// The list itself holds the results: one AppPackage per family or per desktop display name, in
    /// the order they were first seen.
    /// </summary>
    public class AppPackageList : List<AppPackage>
    {
        /// <summary>
        /// Filled by Init from the process identity and compared with each package user's
        /// UserSecurityId to decide IsInstalledForCurrentUser.
        /// </summary>
        private string UserSID = "";
        private MainWindow MainWindow;
        /// <summary>
        /// Counts newly created entries during one scan and is sent as progress. Duplicates that
        /// are merged into an existing entry are not counted.
        /// </summary>
        private int TotalPackageCount;

        /// <summary>
        /// Runs the whole scan synchronously on the calling thread and reports progress through
        /// mainWindow as entries are created.
        /// </summary>
        public void Init(MainWindow mainWindow)
        {
            this.MainWindow = mainWindow;

            // Clearing first makes a repeated Init rebuild the list instead of appending
            // duplicates to it.
            Clear();

            try
            {
                // Any failure here is swallowed, including a null User, and UserSID keeps the
                // value it had before.
                WindowsIdentity wi = WindowsIdentity.GetCurrent();
                SecurityIdentifier si = wi.User;
                UserSID = si.Value;
            }
            catch { }

            QueryInstalledPackages();
        }

        private void QueryInstalledPackages()
        {
            try
            {
                TotalPackageCount = 0;

                // Enumerating packages of all users needs elevation, so a non-administrator only
                // sees packages registered for its own SID.
                if (UserRole.IsAdministrator)
                {
                    QueryInstalledPackagesAll();
                }
                else
                {
                    QueryInstalledPackagesCurrentUser();
                }
            }
            catch (System.UnauthorizedAccessException)
            {
                // A failed store query is only logged. The registry scan below still runs, so
                // desktop programs are listed anyway.
                Internals.Log?.Error("packageManager.FindPackages() failed because access was denied.");
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("packageManager.FindPackages() failed", ex);
            }

            // Registry (desktop) programs are scanned after store packages, also when their query
            // failed, and go through their own AddItem overload, so the two kinds are never merged
            // with each other.
            QueryInstalledSetupPackages();
        }

        private void QueryInstalledSetupPackages()
        {
            SoftwarePackages softwarePackages = new SoftwarePackages();

            // The scan feeds the products it finds into the desktop AddItem overload through this
            // callback.
            softwarePackages.AddItemCallback = AddItem;
            softwarePackages.ScanSoftwarePackagesFromRegistry();            
        }

        /// <summary>
        /// Merges a product into an existing desktop entry with the same display name and returns
        /// false, or creates a new entry, counts it and returns true. If creation throws, the error
        /// is logged, nothing is added and false is returned.
        /// </summary>
        private bool AddItem(ProductProperties productProperties, List<PackageUserInformation_LORVAVIK> packageUsers)
        {
            var package = FindByName(productProperties.Name);
            if (package != null)
            {
                Internals.Log?.Debug("AddItem: Add package to existing package family");
                package.ProductProperties.Add(productProperties);
                return false;
            }
            else
            {
                Internals.Log?.Debug("AddItem: Create new package");
                try
                {

                    package = new AppPackage(ComponentType.DesktopApp);
                    package.ProductProperties = new List<ProductProperties>();
                    package.ProductProperties.Add(productProperties);

                    package.DisplayName = productProperties.Name;
                    package.Fullname = productProperties.Name;
                    package.Publisher = productProperties.Publisher;
                    // Reading InstallDate is guarded, so a product whose date cannot be read is
                    // still listed with no date.
                    try
                    {
                        package.InstalledDate = productProperties.InstallDate;
                    }
                    catch
                    {
                        package.InstalledDate = null;
                    }

                    // Only a positive size is copied. Zero or negative leaves FileSizeApp at its
                    // default.
                    if (productProperties.Size > 0)
                    {
                        package.FileSizeApp = (long)productProperties.Size;
                    }

                    package.InstalledLocation = productProperties.InstallLocation;

                    package.PackageUsers = packageUsers;

                    // With a null list the flag keeps AppPackage's default. Otherwise it ends true
                    // only if the entry for the current SID is Installed.
                    if (packageUsers != null)
                    {
                        package.IsInstalledForCurrentUser = false;

                        foreach (PackageUserInformation_LORVAVIK packageUserInformation in packageUsers)
                        {
                            if (packageUserInformation.UserSecurityId == UserSID)
                            {
                                package.IsInstalledForCurrentUser = packageUserInformation.InstallState == Windows.Management.Deployment.PackageInstallState.Installed;
                                // Only the first entry with a matching SID is considered.
                                break;
                            }
                        }
                    }

                    Add(package);

                    UpdateStats();

                    return true;
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error(ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Query for packages of all users
        /// </summary>
        private void QueryInstalledPackagesAll()
        {
            var packageManager = new PackageManager();

            foreach (Windows.ApplicationModel.Package p in packageManager.FindPackages())
            {              
                // FindUsers is asked per full name, and only users whose state is Installed are
                // kept, so staged or pending users are left out.
                var packageUsers = packageManager.FindUsers(p.Id.FullName);
                List<PackageUserInformation_LORVAVIK> packageUsersLORVAVIK = new List<PackageUserInformation_LORVAVIK>();
                foreach(var packageUser in packageUsers)
                {
                    if(packageUser.InstallState == Windows.Management.Deployment.PackageInstallState.Installed)
                    {
                        PackageUserInformation_LORVAVIK packageUserInformation = new PackageUserInformation_LORVAVIK(packageUser);
                        packageUsersLORVAVIK.Add(packageUserInformation);   
                    }
                }
     
                // True only when a new entry was created, so each family adds one to the progress
                // count however many versions it has.
                if(AddItem(p, packageUsersLORVAVIK))
                {
                    UpdateStats();
                }
            }            
        }

        /// <summary>
        /// Query for packages of current user
        /// </summary>
        private void QueryInstalledPackagesCurrentUser()
        {
            var packageManager = new PackageManager();

            var packages = packageManager.FindPackagesForUser(UserSID);

            // Without elevation the current user is assumed to be the only installed user, and
            // this one list instance is given to every package in the loop.
            PackageUserInformation_LORVAVIK pui = new PackageUserInformation_LORVAVIK(UserSID, Windows.Management.Deployment.PackageInstallState.Installed);

            List<PackageUserInformation_LORVAVIK> packageUsers = new List<PackageUserInformation_LORVAVIK>() { pui };

            foreach (var p in packages)
            {       
                if(AddItem(p, packageUsers))
                {
                    UpdateStats();
                }                
            }
        }

        private void UpdateStats()
        {
            TotalPackageCount++;
            // Reports the running count with false in the tuple. Nothing is reported while
            // Progress is null.
            MainWindow.Progress?.Report((TotalPackageCount,false));
        }

        /// <summary>
        /// Groups a store package with an existing Windows-app entry whose family name matches at
        /// the start. It is inserted before the first existing package it beats in ComparePackages:
        /// adding 1.5 to [2.0, 1.0] gives [2.0, 1.5, 1.0]. If it beats none, it is appended. A new
        /// entry is filled from the manifest and classified.
        /// </summary>
        private bool AddItem(Windows.ApplicationModel.Package package, List<PackageUserInformation_LORVAVIK> packageUsers)
        {
            Internals.Log?.Debug("AddItem: FindByBeginningOfFamilyName");
            var appPackage = FindByBeginningOfFamilyName(package.Id.FamilyName);
            if (appPackage != null)
            {
                Internals.Log?.Debug("AddItem: Add package to existing package family");
                int replaceindex = 0;
                bool replacePackage = false;
                foreach (var p in appPackage.Packages)
                {
                    if (ComparePackages(package, p))
                    {
                        appPackage.Packages.Insert(replaceindex, package);
                        replacePackage = true;
                        break;
                    }
                    replaceindex++;
                }
                if (!replacePackage)
                {
                    appPackage.Packages.Add(package);
                }
                return false;
            }
            else
            {
                Internals.Log?.Debug("AddItem: Create new package");
                try
                {

                    appPackage = new AppPackage(ComponentType.WindowsApp);

                    appPackage.Packages.Add(package);

                    Internals.Log?.Debug("Package found: {0}", package.Id.FamilyName);

                    // GetMetroAppname swallows its own errors, so any of these properties may stay
                    // null when the manifest is missing or unreadable.
                    var manifestInfo = new AppxManifestInfo();

                    manifestInfo.GetMetroAppname(package);
                    appPackage.FamilyName = package.Id.FamilyName;
                    appPackage.DisplayName = manifestInfo?.DisplayName;
                    appPackage.Publisher = manifestInfo?.Publisher;
                    appPackage.Fullname = package.Id.FullName;
                    appPackage.Executable = manifestInfo?.Executable;
                    try
                    {
                        // InstalledDate can throw for some packages, and such packages are kept
                        // with a null date.
                        appPackage.InstalledDate = package?.InstalledDate.LocalDateTime;
                    }
                    catch
                    {
                        appPackage.InstalledDate = null;
                    }
                    appPackage.LogoPath = manifestInfo?.LogoPath;

                    appPackage.InstalledLocation = manifestInfo?.InstalledLocation;

                    // The background color is copied only when the manifest supplied one, so
                    // AppPackage's default color is otherwise kept.
                    if (!string.IsNullOrEmpty(manifestInfo.BackgroundColor))
                    {
                        appPackage.AppIconBackgroundColor = manifestInfo.BackgroundColor;
                    }

                    // The first matching rule wins. A framework package is a FrameworkApp even if
                    // its family name matches a system prefix. The family-name tests are
                    // case-insensitive substring matches. AppListEntry "none" marks an app that is
                    // hidden from the app list.
                    if (package.IsFramework)
                    {
                        appPackage.ComponentType = ComponentType.FrameworkApp;
                    }
                    else if (appPackage.FamilyName.ToLowerInvariant().Contains("Microsoft.WindowsStore_".ToLowerInvariant()))
                    {
                        appPackage.ComponentType = ComponentType.SystemApp;
                    }
                    else if (appPackage.FamilyName.ToLowerInvariant().Contains("Microsoft.SecHealthUI_".ToLowerInvariant()))
                    {
                        appPackage.ComponentType = ComponentType.SystemApp;
                    }
                    else if (appPackage.FamilyName.ToLowerInvariant().Contains("Microsoft.MicrosoftEdge.".ToLowerInvariant()))
                    {
                        appPackage.ComponentType = ComponentType.SystemApp;
                    }
                    else if (appPackage.InstalledLocation?.ToLowerInvariant().Contains(Support.FileOps.WindowsFolderPath) == true)
                    {
                        appPackage.ComponentType = ComponentType.SystemApp;
                    }
                    else if (manifestInfo.AppListEntry == "none")
                    {
                        appPackage.ComponentType = ComponentType.HiddenApp;
                    }
                    else
                    {
                        appPackage.ComponentType = ComponentType.WindowsApp;
                    }

                    appPackage.PackageUsers = packageUsers;

                    if(packageUsers !=null)
                    {
                        appPackage.IsInstalledForCurrentUser = false;

                        foreach (PackageUserInformation_LORVAVIK packageUserInformation in packageUsers)
                        {
                            if (packageUserInformation.UserSecurityId == UserSID)
                            {
                                appPackage.IsInstalledForCurrentUser = packageUserInformation.InstallState == Windows.Management.Deployment.PackageInstallState.Installed;
                                break;
                            }
                        }
                    }                                  
                   
                    // The entry is added only after every field is set, so an exception above
                    // leaves the list unchanged and returns false.
                    Add(appPackage);                  

                    return true;
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("Exception", ex);
                    return false;
                }
            }
   
        }

        private bool ComparePackages(Windows.ApplicationModel.Package package1, Windows.ApplicationModel.Package package2)
        {
            var version1 = package1.Id.Version;
            var version2 = package2.Id.Version;

            // Return if package is higher version
            if (version1.Major != version2.Major)
            {
                return version1.Major > version2.Major;
            }
            else if (version1.Minor != version2.Minor)
            {
                return version1.Minor > version2.Minor;
            }
            else if (version1.Build != version2.Build)
            {
                return version1.Build > version2.Build;
            }
            else if (version1.Revision != version2.Revision)
            {
                return version1.Revision > version2.Revision;
            }
            else
            {
                if (Is64bit(package1))
                {
                    return true;
                }
            }
            return false;
        }

        private bool Is32Bit(Windows.ApplicationModel.Package package)
        {
            // The architecture is read from the "_x86_" marker in the full name, not from a
            // package property.
            return package.Id.FullName.Contains("_x86_");
        }

        private bool Is64bit(Windows.ApplicationModel.Package package)
        {
            return package.Id.FullName.Contains("_x64_");
        }

        /// <summary>
        /// Returns the first Windows-app entry that accepts the family name, or null when none
        /// matches or the predicate throws.
        /// </summary>
        private AppPackage FindByBeginningOfFamilyName(string familyname)
        {
            try
            {
                return this.Find(p => p.IsWindowsApp && p.CheckBeginningOfFamilyName(familyname));
            }
            catch { return null; }
        }

        private AppPackage FindByName(string name)
        {
            try
            {
                // The lookup is restricted to desktop entries and uses string.Compare, which is
                // case-sensitive, so names that differ only in case form separate entries.
                return this.Find(p => p.IsDesktopApp && string.Compare(p.DisplayName, name) == 0);
            }
            catch { return null; }
        }

    }
}
