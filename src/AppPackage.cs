/*
 * Models one installed application and the data and actions shown for it: either a packaged
 * Windows app made of one or more Package objects, or a desktop program described by
 * ProductProperties entries. ComponentType is set in the constructor and picks which source most
 * derived properties and actions read. Windows apps go through Packages and PackageManager;
 * desktop programs go through ProductProperties, mostly its first entry and its uninstall string.
 * Sizes are filled only when GetAllFileSizes is called, while LastUsedDate is filled whenever
 * Executable is set. Install, Uninstall and the removal helpers block the caller until each
 * deployment operation or uninstaller process ends, and Uninstall chooses its steps from the
 * RemovalType bits it gets.
 */
using MelsaRa.Shared.Lib.Base.Logging;
using Windows.ApplicationModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Management.Deployment;
using System.Threading;
using System.IO;
using Windows.Management;
using static MelsaRa.AppBuster.WinApp.Logic.MSI.ProductBuilder;
using MelsaRa.AppBuster.WinApp.Support;
using Windows.Storage;
using System.Windows.Media.Imaging;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.AppBuster.WinApp
{
    /// <summary>
    /// One entry in the app list, holding either package data or desktop-program data depending on
    /// ComponentType.
    /// </summary>
    public class AppPackage
    {


        /// <summary>
        /// May end in a '*' wildcard, which CheckBeginningOfFamilyName treats as a prefix match.
        /// </summary>
        public string FamilyName { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Any ComponentType other than DesktopApp counts as a Windows app, so the two flags are
        /// always opposite.
        /// </summary>
        public bool IsWindowsApp { get { return !IsDesktopApp; } }
        public bool IsDesktopApp { get { return ComponentType == ComponentType.DesktopApp; } }

        /// <summary>
        /// Reads the architecture from the tokens in the package full name, tested in the order
        /// x64, x86, neutral. A name with none of them gives an empty string.
        /// </summary>
        private string GetPlatform(Package package)
        {
            if (package.Id.FullName.Contains("_x64_"))
                return Properties.Resources.Platform_64bit;
            else if (package.Id.FullName.Contains("_x86_"))
                return Properties.Resources.Platform_32bit;
            else if (package.Id.FullName.Contains("_neutral_"))
                return Properties.Resources.Platform_neutral;
            else
                return "";
        }
        public string PlatformText
        {
            get
            {
                // Desktop programs always get empty text, because they have no Package objects to
                // read.
                if (IsWindowsApp)
                {
                    string rc = "";
                    bool addPlusDelimiter = false;
                    // Joins each package's platform text with the Platform_plus resource, so two
                    // packages give text for the first, the separator, then text for the second. A
                    // package with an unknown architecture adds nothing, but the separator is
                    // still written.
                    foreach (var package in Packages)
                    {
                        if (addPlusDelimiter)
                            rc += Properties.Resources.Platform_plus;
                        rc += GetPlatform(package);
                        addPlusDelimiter = true;
                    }
                    // The flag is still false only when Packages is empty, and then the result is
                    // empty text.
                    if (!addPlusDelimiter)
                        return "";//force no text
                    else
                        return rc;
                }
                else
                { return ""; }
            }
        }






        public string Fullname { get; set; }
        public string Publisher { get; set; }
        private string _Executable;
        public string Executable
        {
            get
            {
                return _Executable;
            }
            // LastUsedDate is refreshed only when the value actually changes and is non-empty.
            // Setting null or an empty string keeps the previous LastUsedDate.
            set
            {
                if (_Executable != value)
                {
                    _Executable = value;
                    if (!string.IsNullOrEmpty(_Executable))
                        LastUsedDate = GetLastUsedDate(_Executable);

                }
            }
        }

        /// <summary>
        /// Uses the file's last access time as the last use. A path that does not exist gives null.
        /// </summary>
        private DateTime? GetLastUsedDate(string executable)
        {
            if (File.Exists(executable))
            {
                FileInfo exeFile = new FileInfo(executable);
                return exeFile.LastAccessTime;
            }
            return null;
        }
        private string _InstalledLocation;
        public string InstalledLocation
        {
            // Any exception, including a null or empty ProductProperties list, is swallowed and
            // gives null.
            get
            {
                try
                {
                    // When a location was stored, only that location is tried. If it does not
                    // resolve to an existing folder, the uninstall string is not consulted and the
                    // result is null.
                    if (!string.IsNullOrEmpty(_InstalledLocation))
                    {
                        string fixedDir = SanitizeFolderPath(_InstalledLocation);
                        if (!string.IsNullOrWhiteSpace(fixedDir) && Directory.Exists(fixedDir))
                            return fixedDir;
                    }
                    else if (!string.IsNullOrEmpty(ProductProperties[0].UninstallString))
                    {
                        string fixedDir = SanitizeFolderPath(ProductProperties[0].UninstallString);
                        if (!string.IsNullOrWhiteSpace(fixedDir) && Directory.Exists(fixedDir))
                        {

                            DirectoryInfo directory = new DirectoryInfo(fixedDir);
                            if (directory.Parent != null)
                            {
                                // The folder is accepted only when it sits directly under Program
                                // Files or Program Files (x86). So C:\Program Files\Tool passes,
                                // but C:\Program Files\Vendor\Tool and folders elsewhere give
                                // null.
                                if (directory.Parent.FullName == Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                                    || directory.Parent.FullName == Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
                                    return fixedDir;
                            }
                        }
                    }
                }
                catch { }
                return null;
            }

            set { _InstalledLocation = value; }
        }

        public List<Package> Packages { get; set; }
        public List<ProductProperties> ProductProperties { get; set; }
        public List<PackageUserInformation_LORVAVIK> PackageUsers { get; set; }
        public string Description { get; set; }
        public long FileSizeApp { get; set; }

        public long FileSizeData { get; set; }

        public DateTime? InstalledDate { get; set; }

        public DateTime? LastUsedDate { get; set; }

        public bool AppListEntry { get; set; }

        /// <summary>
        /// Null means the state is unknown.
        /// </summary>
        public bool? IsInstalledForCurrentUser { get; set; }

        public bool IsAvailableForInstall
        {
            get
            {
                // Only an explicit false counts; an unknown (null) state is not treated as
                // available for install.
                return IsInstalledForCurrentUser == false;
            }
        }

        public ComponentType ComponentType { get; set; }

        public string LogoPath { get; set; }
        public string VersionText
        {
            get
            {
                // For a Windows app only the first package's version is shown, even when there are
                // several packages.
                if (IsWindowsApp && Packages != null && Packages.Count > 0)
                {
                    return new Version(Packages[0].Id.Version.Major, Packages[0].Id.Version.Minor, Packages[0].Id.Version.Build, Packages[0].Id.Version.Revision).ToString();
                }
                else if (IsDesktopApp && ProductProperties[0].Version != null)
                {
                    return ProductProperties[0].Version;
                }
                else
                {
                    return null;
                }
            }
        }
        public string AppIconBackgroundColor { get; set; } = "White";

        /// <summary>
        /// The first package's version for a store app, the parsed registry version for a desktop program.
        /// </summary>
        public System.Version Version
        {
            get
            {
                if (IsWindowsApp && Packages != null && Packages.Count > 0)
                {
                    PackageVersion version = Packages[0].Id.Version;
                    return new System.Version(version.Major, version.Minor, version.Build, version.Revision);
                }
                else if (IsDesktopApp && System.Version.TryParse(ProductProperties[0].Version, out System.Version version))
                {
                    return version;
                }
                return null;
            }
        }

        /// <summary>
        /// One architecture per package, read from the same name tokens as GetPlatform.
        /// </summary>
        public IEnumerable<System.Reflection.ProcessorArchitecture> PackagePlatforms
        {
            get
            {
                // The sequence is evaluated lazily, in the same order as Packages, and an unknown
                // token maps to ProcessorArchitecture.None.
                return Packages.Select(package =>
                    package.Id.FullName.Contains("_x64_") ? System.Reflection.ProcessorArchitecture.Amd64 :
                    package.Id.FullName.Contains("_x86_") ? System.Reflection.ProcessorArchitecture.X86 :
                    package.Id.FullName.Contains("_neutral_") ? System.Reflection.ProcessorArchitecture.MSIL :
                    System.Reflection.ProcessorArchitecture.None);
            }
        }

        /// <summary>
        /// The logo at LogoPath, or null when there is none or it can't be read.
        /// </summary>
        public BitmapImage LogoBitmap
        {
            get
            {
                try
                {
                    return string.IsNullOrEmpty(LogoPath) ? null : AppIcon.GetIcon(LogoPath);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// True when the app can NOT be removed: a desktop program none of whose entries has an
        /// uninstall string.
        /// </summary>
        public bool IsUninstallable
        {
            // LINQ All returns true on an empty list, so a desktop program with no product entries
            // also counts here.
            get { return IsDesktopApp && ProductProperties.All(p => string.IsNullOrWhiteSpace(p.UninstallString)); }
        }

        /// <summary>
        /// New entries start with no recommendation.
        /// </summary>
        public RecommendationType Recommendation { get; set; } = RecommendationType.None;
        public bool HasNoRecommendation { get { return Recommendation == RecommendationType.None; } }
        public bool IsNewOrChanged { get; set; }
        public OrphanedAppInfo OrphanedClassification { get; set; }

        //****************************************************************************************************************************************************************
        // **************************************** METHODS *************************************************************************************************
        //**************************************************************************************************************************************    
        public AppPackage(ComponentType componentType)
        {
            // Only Packages starts as an empty list. ProductProperties and PackageUsers stay null
            // until they are assigned.
            this.ComponentType = componentType;
            Packages = new List<Package>();
        }

        /// <summary>
        /// Gets the size of one package's install folder. For a desktop program the package is not
        /// used and the registry-based desktop size is returned instead. Any failure counts as
        /// zero.
        /// </summary>
        private long GetFileSizeApp(Package package)
        {
            try
            {
                if (IsWindowsApp)
                {
                    return GetSize(package.InstalledLocation.Path);
                }
                else
                {
                    return GetDesktopAppSize();
                }
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Measures the per-user data folder LocalApplicationData\Packages\&lt;family name&gt;.
        /// Desktop programs and failures give zero.
        /// </summary>
        private long GetFileSizeData(Package package)
        {
            try
            {
                if (IsWindowsApp)
                {
                    string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.Combine("Packages", package.Id.FamilyName));

                    return GetSize(appData);
                }
            }
            catch { }

            return 0;
        }

        private long GetDesktopAppSize()
        {
            try
            {
                //Is EnstimatedSize set? Then use this value
                if (ProductProperties[0].Size > 0)
                {
                    // The registry value is used as-is. The unit conversion, if any, is left to
                    // ProductProperties.
                    return (long)ProductProperties[0].Size;
                }
                //Otherwise calculate if a valid added installerlocation is known
                else if (!string.IsNullOrEmpty(InstalledLocation))
                {
                    // InstalledLocation is a computed getter, so each read checks the disk again
                    // and may give null.
                    return GetSize(InstalledLocation);
                }
            }
            catch { }
            return 0;
        }


        /// <summary>
        /// Input: Directory, Filepath, or Argument string
        /// Output: directory
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string SanitizeFolderPath(string path)
        {
            // Null and empty input are returned unchanged.
            if (!string.IsNullOrEmpty(path))
            {
                // Keeps only the text between the first pair of quotes. For example,
                // "C:\Prog\app.exe" /x becomes C:\Prog\app.exe; with a single quote, everything
                // after it is kept.
                if (path.Contains('"'))
                {
                    int begin = path.IndexOf('\"');
                    path = path.Remove(0, begin + 1);
                    int end = path.IndexOf('\"');
                    if (end != -1)
                        path = path.Remove(end);
                }
                // Drops a trailing ",index" suffix as found in icon-style paths, so
                // C:\Prog\app.exe,0 becomes C:\Prog\app.exe.
                var endIndexComma = path.LastIndexOf(',');
                if (endIndexComma != -1)
                    path = path.Remove(endIndexComma);

                // An existing folder is returned as is, and a file path is cut to its parent
                // folder, so C:\Prog\app.exe becomes C:\Prog. Text with invalid path characters is
                // returned without this step.
                if (!Directory.Exists(path) && path.IndexOfAny(Path.GetInvalidPathChars()) == -1)
                {
                    path = Path.GetDirectoryName(path);
                }
            }
            return path;
        }

        /// <summary>
        /// Windows-app sizes are added to the current FileSizeApp and FileSizeData, so both are
        /// expected to start at zero. Desktop sizes replace them instead.
        /// </summary>
        public void GetAllFileSizes()
        {
            if (IsWindowsApp)
            {
                foreach (var package in Packages)
                {
                    // A failing package is skipped, and the totals for the others still
                    // accumulate.
                    try
                    {
                        FileSizeApp = FileSizeApp + GetFileSizeApp(package);
                        FileSizeData = FileSizeData + GetFileSizeData(package);
                    }
                    catch { }
                }
            }
            else if (IsDesktopApp)
            {
                FileSizeApp = GetDesktopAppSize();
                FileSizeData = 0;
            }
        }

        /// <summary>
        /// The order of steps is: resolve the install folder, take ownership of it, remove the
        /// package registration, then delete the folder recursively. RemovalType.Machine is passed,
        /// which RemovePackageAsync maps to RemoveForAllUsers. Removal blocks until the deployment
        /// ends, so the delete runs afterwards.
        /// </summary>
        public void RemovePackageForEver(Package package)
        {
            string s = FileOps.GetInstalledLocationPathSafe(package);

            // Without a resolvable install folder, nothing is removed at all.
            if (string.IsNullOrEmpty(s))
                return;

            FileOps.TakeOnwershipOfFolderAndSubfolders(s);
            string inputPackageFullName = package.Id.FullName;
            RemovePackageAsync(inputPackageFullName, RemovalType.Machine);
            try
            {
                Internals.Log?.Debug("Directory.Delete: {0}", s);
                Directory.Delete(s, true);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Directory.Delete, error message: {0}", ex.Message);
                Internals.Log?.Error("Full Stacktrace: {0}", ex.ToString());
            }
        }

        private long GetSize(string path)
        {
            return FileOps.GetFolderSize(path);
        }

        /// <summary>
        /// With a '*' in FamilyName, only the text before it is compared, ignoring case. For
        /// example, FamilyName "Foo.Bar*" has end 7, so "foo.barbaz" matches. An argument shorter
        /// than 7 characters gives false. Without a '*', the whole name must match, ignoring case.
        /// </summary>
        public bool CheckBeginningOfFamilyName(string familyname)
        {
            int end = FamilyName.IndexOf("*");
            if (end >= 0)
            {
                if (end > familyname.Length)
                {
                    return false;
                }
                else
                {
                    return FamilyName.Substring(0, end).ToLower() == familyname.Substring(0, end).ToLower();
                }
            }
            else
            {
                return FamilyName.ToLower() == familyname.ToLower();
            }
        }

        /// <summary>
        /// https://docs.microsoft.com/en-us/previous-versions/windows/apps/br205732(v=msdn.10)
        /// </summary>
        public void Install()
        {
            // Re-registers each package from the manifest in its current install folder, one after
            // another. The first failure throws and stops the loop.
            foreach (var package in Packages)
            {
                string filepath = package.InstalledLocation.Path;
                filepath += @"\AppXManifest.xml";

                Install(filepath);
            }
        }

        private void Install(string inputPackageUri)
        {
            // A plain file path becomes a file URI, which RegisterPackageAsync needs. No
            // dependency packages are passed.
            Uri packageUri = new Uri(inputPackageUri);

            PackageManager packageManager = new PackageManager();

            // In this case, we're registering unpacked package layout.
            var deploymentOperation = packageManager.RegisterPackageAsync(packageUri, null, DeploymentOptions.None);

            // Creates an Event to wait until the call is complete.
            ManualResetEvent opCompletedEvent = new ManualResetEvent(false);

            // Defines the delegate/lambda function that is called when the deployment progresses
            // or completes.
            deploymentOperation.Completed = (depProgress, status) =>
            {
                // Set the event so that the calling sync method can end.
                opCompletedEvent.Set();
            };

            // Wait until the deployment operation is complete.
            opCompletedEvent.WaitOne();

            // Check the status of the result,
            if (deploymentOperation.Status == AsyncStatus.Error)
            {
                var deploymentResult = deploymentOperation.GetResults();
                // The operation's ErrorCode becomes the inner exception of the thrown error.
                throw new InvalidOperationException(deploymentResult.ErrorText, deploymentOperation.ErrorCode);
            }

        }

        /// <summary>
        /// RemovalType None, or a type matching neither branch, does nothing.
        /// </summary>
        public void Uninstall(RemovalType removalType)
        {
            if (IsWindowsApp)
            {
                UninstallWindowsApps(removalType);
            }
            else if (IsDesktopApp)
            {
                UninstallDesktopApps(removalType);
            }
        }

        private void UninstallWindowsApps(RemovalType removalType)
        {
            // A DirectoryNotFoundException skips only that package. Any other exception is
            // rethrown and stops removal of the remaining packages.
            foreach (var package in Packages)
            {
                try
                {
                    UninstallWinApp(package, removalType);
                }
                catch (DirectoryNotFoundException) { }
                catch { throw; }
            }
        }
        private void UninstallDesktopApps(RemovalType removalType)
        {
            // Each product entry is uninstalled in turn, with the same rule: a missing directory
            // is skipped, and any other error stops the loop.
            foreach (var product in ProductProperties)
            {
                try
                {
                    UninstallDesktopApp(product, removalType);
                }
                catch (DirectoryNotFoundException) { }
                catch { throw; }
            }
        }
        private void UninstallDesktopApp(ProductProperties productProperties, RemovalType removalType)
        {
            string inputPackageFullName = productProperties.Name;
            Internals.Log?.Debug("UNINSTALL: Package {0} - RemovalType: {1}", inputPackageFullName, removalType.ToString());
            // The uninstaller always runs with RemovalType.CurrentUser. The removalType given here
            // is used only in the log line.
            RemoveDesktopAppAsync(productProperties, RemovalType.CurrentUser);
        }

        private void UninstallWinApp(Package package, RemovalType removalType)
        {
            string inputPackageFullName = package.Id.FullName;


            // The bits are tested independently, so one call can run several steps. For example,
            // CurrentUser|Machine first removes the package for this user if it is installed for
            // this user, then does the machine removal.
            Internals.Log?.Debug("UNINSTALL: Package {0} - RemovalType: {1}", inputPackageFullName, removalType.ToString());
            //if current user uninstall    && package is installed
            if ((removalType & RemovalType.CurrentUser) == RemovalType.CurrentUser && IsInstalledForCurrentUser == true)
            {
                RemovePackageAsync(inputPackageFullName, RemovalType.CurrentUser);
            }
            //if all uninstall && package is installed for some users
            if ((removalType & RemovalType.AllUsers) == RemovalType.AllUsers && PackageUsers.Count > 0)
            {
                RemovePackageAsync(inputPackageFullName, RemovalType.AllUsers);
            }
            //if system uninstall
            if ((removalType & RemovalType.Machine) == RemovalType.Machine)
            {
                RemovePackageForMachine(package);
            }

        }

        /// <summary>
        /// Rewrites only msiexec strings that contain a GUID, with or without braces, parentheses
        /// or hyphens. For example, "MsiExec.exe /I{…}" becomes "msiexec.exe /uninstall {…}
        /// /quiet". Every other string is returned unchanged.
        /// </summary>
        private string CheckAndCorrectUninstallString(string uninstall)
        {

            //if the uninstall string contains msiexec extract the guid and use it for uninstall
            if (uninstall.ToLowerInvariant().Contains("msiexec"))
            {
                System.Text.RegularExpressions.Match match =
                               System.Text.RegularExpressions.Regex.Match(uninstall, @"[{(]?[0-9A-F]{8}[-]?(?:[0-9A-F]{4}[-]?){3}[0-9A-F]{12}[)}]?");
                if (match.Success)
                {
                    uninstall = "msiexec.exe /uninstall " + match.Value + " /quiet";
                }
            }
            return uninstall;
        }

        /// <summary>
        /// The method blocks until the uninstaller process exits, and treats exit code 0 as
        /// success.
        /// </summary>
        private bool RemoveDesktopAppAsync(ProductProperties productProperties, RemovalType removalType)
        {
            Internals.Log?.Debug(string.Format("RemoveDesktopAppAsync: Package '{0}' - Type: {1}", productProperties.Name, removalType.ToString()));
            Internals.Log?.Debug("Removing package {0}", productProperties.Name);
            Internals.Log?.Debug("Waiting for removal to complete...");

            int returnCode = StartApp(sPath: CheckAndCorrectUninstallString(productProperties.UninstallString), bRunAsAdmin: true);
            if (returnCode == 0)
            {
                Internals.Log?.Debug("Removal succeeded!");
            }
            else
            {
                Internals.Log?.Debug("Removal failed");
            }
            return (returnCode == 0);
        }

        /// <summary>
        /// Only the first line of the parsed string is used: its first field is the program and the
        /// rest are arguments. Returns the process exit code, or -1 when there is nothing to start
        /// or starting fails, such as a refused elevation prompt.
        /// </summary>
        private int StartApp(String sPath, bool bRunAsAdmin)
        {
            var argumentsList = SplitExeAndArguments(sPath);
            // An empty uninstall string gives no line: there is nothing to start.
            if (argumentsList.Count == 0) return -1;

            System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo();
            // The runas verb (elevation) takes effect only through the Windows shell.
            processStartInfo.UseShellExecute = bRunAsAdmin && OperatingSystem.IsWindows();
            processStartInfo.FileName = argumentsList[0][0];
            if (argumentsList[0].Length > 1)
            {
                // Blanking the executable slot keeps it out of the joined argument string, which
                // therefore starts with a space. The parser took the quotes off an argument with a
                // space, so they are put back.
                argumentsList[0][0] = "";
                // For example, msiexec.exe /uninstall {…} /quiet gives FileName msiexec.exe and
                // Arguments " /uninstall {…} /quiet".
                processStartInfo.Arguments = String.Join(" ", argumentsList[0].Select(argument => argument.Contains(' ') ? "\"" + argument + "\"" : argument));
            }
            if (bRunAsAdmin)
                processStartInfo.Verb = "runas";
            try
            {
                using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(processStartInfo))
                {
                    // Blocks the calling thread until the uninstaller exits.
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch { return -1; }
        }

        private List<string[]> SplitExeAndArguments(string text)
        {
            List<string[]> allpairs = new List<string[]>();
            // First split by space as the seperator between parameters
            using (var csvReader = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(text)))
            {
                csvReader.Delimiters = new[] { " " }; // Whitespace seperator
                csvReader.HasFieldsEnclosedInQuotes = true;
                string[] fields;
                while ((fields = csvReader.ReadFields()) != null)
                {
                    allpairs.Add(fields);
                }
            }
            return allpairs;
        }

        /// <summary>
        /// The method blocks until PackageManager finishes. CurrentUser maps to
        /// RemovalOptions.None, and any other value removes the package for all users. Only a
        /// Completed status returns true; error, cancel and any other status are logged and give
        /// false.
        /// </summary>
        private bool RemovePackageAsync(string inputPackageFullName, RemovalType removalType)
        {
            Internals.Log?.Debug(string.Format("RemovePackageAsync: Package '{0}' - Type: {1}", inputPackageFullName, removalType.ToString()));
            var pm = new PackageManager();
            var deploymentOperation = pm.RemovePackageAsync(inputPackageFullName, removalType == RemovalType.CurrentUser ? RemovalOptions.None : RemovalOptions.RemoveForAllUsers);
            ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
            deploymentOperation.Completed = (depProgress, status) => { opCompletedEvent.Set(); };

            Internals.Log?.Debug("Removing package {0}", inputPackageFullName);
            Internals.Log?.Debug("Waiting for removal to complete...");
            opCompletedEvent.WaitOne();

            if (deploymentOperation.Status == AsyncStatus.Error)
            {
                DeploymentResult deploymentResult = deploymentOperation.GetResults();
                Internals.Log?.Error("Removal Error: {0}", deploymentOperation.ErrorCode);
                Internals.Log?.Error("Detailed Error Text: {0}", deploymentResult.ErrorText);
                return false;
            }
            else if (deploymentOperation.Status == AsyncStatus.Canceled)
            {
                Internals.Log?.Debug("Removal Canceled");
                return false;
            }
            else if (deploymentOperation.Status == AsyncStatus.Completed)
            {
                Internals.Log?.Debug("Removal succeeded!");
                return true;
            }
            else
            {
                Internals.Log?.Debug("Removal status unknown");
                return false;
            }
        }

        /// <summary>
        /// Logs around RemovePackageForEver, which also handles the folder ownership and the folder
        /// deletion.
        /// </summary>
        private void RemovePackageForMachine(Package package)
        {
            Internals.Log?.Debug("RemovePackageForMachine: Package {0} - Path: {1}", package.Id.FullName, FileOps.GetInstalledLocationPathSafe(package));
            RemovePackageForEver(package);
            Internals.Log?.Debug("RemovePackageForMachine: succeeded!");
        }

        /// <summary>
        /// The same blocking pattern as RemovePackageAsync, but it deprovisions the package so that
        /// it is no longer set up for all users. True only on Completed; every exception is caught
        /// and gives false.
        /// </summary>
        private bool DeprovisionPackageForAllUsersAsync(string inputPackageFullName)
        {
            try
            {
                var pm = new PackageManager();

                var deploymentOperation = pm.DeprovisionPackageForAllUsersAsync(inputPackageFullName);
                ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
                deploymentOperation.Completed = (depProgress, status) =>
                {
                    opCompletedEvent.Set();
                };

                opCompletedEvent.WaitOne();

                if (deploymentOperation.Status == AsyncStatus.Error)
                {
                    DeploymentResult deploymentResult = deploymentOperation.GetResults();
                    return false;
                }
                else if (deploymentOperation.Status == AsyncStatus.Canceled)
                {
                    return false;
                }
                else if (deploymentOperation.Status == AsyncStatus.Completed)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each value is a separate bit, so callers combine them with '|' and UninstallWinApp tests
        /// them with '&amp;'.
        /// </summary>
        public enum RemovalType
        {
            None = 0x0000,
            CurrentUser = 0x0001,
            AllUsers = 0x0002,
            Machine = 0x0004
        }
    }
}
