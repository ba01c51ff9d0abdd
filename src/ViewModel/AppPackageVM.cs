using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Reflection;
using System.Security.Principal;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using MelsaRa.Shared.Lib.Base.Settings;
using System.Resources;
using MelsaRa.AppBuster.WinApp.Logic;
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.WinApp.Properties;
using MelsaRa.AppBuster.LibEngine;

namespace MelsaRa.AppBuster.WinApp.ViewModel
{
    /// <summary>View model class for an app package</summary>
    public class AppPackageVM : ObservableObject
    {
        /// <summary>App package</summary>
        internal AppPackage AppPackage;

        /// <summary>List of app packages</summary>
        private AppPackageListVM ParentList;

        /// <summary>Bitmap logo of package</summary>
        private BitmapImage _LogoBitmap;

        /// <summary>Get all infos</summary>
        /// <returns>List of infos</returns>
        public List<AppPackageVM.Info> GetInfos()
        {
            try
            {
                // Create output list
                List<AppPackageVM.Info> infos = new List<AppPackageVM.Info>();

                // Get profile items
                ProfileItems profileItems = new ProfileItems(MelsaRa.AppBuster.WinApp.Properties.Resources.ResourceManager);

                // Add header and content per item
                bool before = false;
                int lines = 0;
                // Each profile item names a public string property of this class, read by
                // reflection below. A blank separator line is added only after at least one
                // content line, and never twice in a row: "before" stays true until new content is
                // added.
                foreach (ProfileItem profileItem in profileItems)
                {
                    if (ProfileItems.IsSeparator(profileItem.Key))
                    {
                        // Add empty line before the separator
                        if (lines != 0 && !before)
                        {
                            // An empty Info has no label and no content, so its IsValid is false,
                            // which marks it as a spacer row.
                            infos.Add(new AppPackageVM.Info());
                            before = true;
                        }
                    }
                    else
                    {
                        // Get content
                        string? content;
                        // The profile item's Name must match a public property of this class that
                        // returns a string. Any other name fails here, and the catch below then
                        // returns null for the whole list.
                        content = (string?)typeof(AppPackageVM).GetProperty(profileItem.Name).GetValue(this, null);

                        // Add info if available
                        if (!String.IsNullOrEmpty(content))
                        {
                            AppPackageVM.Info info = new AppPackageVM.Info();
                            info.Label = profileItem?.Label;
                            info.Content = content;
                            infos.Add(info);
                            lines++;
                            before = false;
                        }
                    }
                }

                // Return list
                return infos;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Error while adding elements", ex);
            }

            // Reached only after an exception. Callers get null, not an empty list.
            return null;
        }

        /// <summary>Application package</summary>
        internal AppPackage AppPackageModel
        {
            get { return AppPackage; }
        }

        /// <summary>Whether package is selected</summary>
        private bool? _Selected = false;

        /// <summary>Input search text</summary>
        public string SearchText { get; set; } = String.Empty;

        /// <summary>Constructor</summary>
        /// <param name="dataGrid">Data grid element</param>
        /// <param name="parentList">List of app packages</param>
        /// <param name="appPackage">App package element</param>
        public AppPackageVM(DataGrid dataGrid, AppPackageListVM parentList, AppPackage appPackage)
        {
            // Initialize
            Init(parentList, appPackage);

            // Update file sizes (already async)
            GetFileSize(dataGrid);
        }

        /// <summary>Initialize</summary>
        /// <param name="parentList">List of app packages</param>
        /// <param name="appPackage">App package element</param>
        private void Init(AppPackageListVM parentList, AppPackage appPackage)
        {
            // Set list
            this.ParentList = parentList;

            // Set app package
            this.AppPackage = appPackage;

            // Reset search box
            this.SearchText = String.Empty;
        }

        /// <summary>Available for install - true/false</summary>
        public bool IsAvailableForInstall
        {
            get
            {
                // Null package counts as not available.
                return AppPackage?.IsAvailableForInstall == true;
            }
        }

        /// <summary>System app - true/false</summary>
        public bool IsSystemApp
        {
            get
            {
                // Check if system app
                return ComponentType.HasFlag(ComponentType.SystemApp) || ComponentType.HasFlag(ComponentType.FrameworkApp);
            }
        }

        /// <summary>Orphaned app - true/false</summary>
        public bool IsOrphanedApp
        {
            get
            {
                // Check if orphaned app
                return ComponentType.HasFlag(ComponentType.OrphanedApp);
            }
        }

        /// <summary>Orphaned Desktop app - true/false</summary>
        public bool IsOrphanedDesktopApp
        {
            get
            {
                // Check if Orphaned Desktop app
                return ComponentType.HasFlag(ComponentType.OrphanedDesktopApp);
            }
        }

        /// <summary>New or changed - true/false</summary>
        public bool IsNewOrChanged
        {
            get
            {
                // Check if new or changed
                return AppPackage?.IsNewOrChanged == true;
            }
        }

        /// <summary>Whether package is selected</summary>
        public bool? Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                // Check if changed
                if (_Selected != value && !IsSystemApp && !IsUninstallable)
                {
                    // Set update in progress
                    MainWindow.Instance?.SetUpdateCheckBoxInProgress(true);

                    // Set value
                    _Selected = value;
                    RaisePropertyChanged("Selected");

                    // Update others
                    if (ParentList != null)
                    {
                        // A single change can alter the three-state group checkbox of every row
                        // that shares this component type, so every sibling is notified, not only
                        // this row.
                        foreach (AppPackageVM appPackageVM in ParentList)
                        {
                            appPackageVM.RaisePropertyChanged("IsGroupSelected");
                        }
                    }

                    // Update statistics
                    ParentList?.UpdateStats();

                    // Set update finished
                    MainWindow.Instance?.SetUpdateCheckBoxInProgress(false);
                }
            }
        }

        /// <summary>Whether group is selected</summary>
        public bool? IsGroupSelected
        {
            get
            {
                return ParentList?.GetSelected(ComponentType);
            }
            set
            {
                // Null or indeterminate is treated as "deselect the whole group".
                ParentList?.SetSelected(ComponentType, value == true);
            }
        }

        /// <summary>Whether group of components is not uninstallable</summary>
        public bool IsGroupNotUninstallable
        {
            get
            {
                return ParentList != null ? ParentList.GetNotUninstallable(ComponentType) : false;
            }
        }

        /// <summary>Microsoft app - true/false</summary>
        public bool IsMicrosoftApp
        {
            get
            {
                return !String.IsNullOrEmpty(Publisher) && Publisher.StartsWith("Microsoft", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        public bool IsHidden { get; set; }

        /// <summary>Last used date</summary>
        public DateTime? LastUsedDate
        {
            get
            {
                return AppPackage?.LastUsedDate;
            }
        }

        /// <summary>Package users count</summary>
        public int PackageUsersCount
        {
            get
            {
                return AppPackage?.PackageUsers?.Count ?? 0;
            }
        }

        /// <summary>Installed for</summary>
        public string InstalledFor
        {
            get
            {
                // Check context
                if (IsInstalledForCurrentUser == true)
                {
                    // Check if app with privileges
                    if (UserRole.IsAdministrator)
                    {
                        // More than one user
                        if (PackageUsersCount != 1)
                        {
                            return String.Format(MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_InstalledFor_User_N, PackageUsersCount);
                        }
                        else
                        {
                            return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_InstalledFor_User_1;
                        }
                    }
                    else
                    {
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_InstalledFor_User;
                    }
                }
                else if (IsInstalledForCurrentUser == false)
                {
                    return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_InstalledFor_Machine;
                }
                else
                {
                    // Null means the installed-for-user check has not been done yet or was reset
                    // by Refresh. The column then stays blank rather than showing "machine".
                    return String.Empty;
                }
            }
        }

        /// <summary>Full name of package</summary>
        public string Fullname
        {
            get
            {
                return AppPackage?.Fullname;
            }
        }

        /// <summary>Index in the list of orphaned apps that share the same
        /// resolved friendly name. Null when this app has a unique name</summary>
        public int? OrphanedDuplicateIndex { get; set; }

        /// <summary>Display name</summary>
        public string DisplayName
        {
            get
            {
                // Orphaned apps: use the resolved friendly name when available
                if (IsOrphanedApp || IsOrphanedDesktopApp)
                {
                    // An Unknown confidence falls back to the package's own display name, even if
                    // a resource prefix exists.
                    if (AppPackage?.OrphanedClassification != null && AppPackage.OrphanedClassification.Confidence != OrphanedAppConfidence.Unknown)
                    {
                        string? friendlyName = ResolveOrphanedResource("_FriendlyName");
                        if (!String.IsNullOrEmpty(friendlyName))
                        {
                            // Add suffix for duplicates of the same name
                            if (OrphanedDuplicateIndex.HasValue)
                                return $"{friendlyName} ({OrphanedDuplicateIndex.Value})";
                            return friendlyName;
                        }
                    }
                }

                // Original display name
                return AppPackage?.DisplayName;
            }
        }

        /// <summary>Text representation</summary>
        /// <returns>Display name</returns>
        public override string ToString()
        {
            return DisplayName ?? String.Empty;
        }

        /// <summary>Display name with search</summary>
        public string DisplayNameWithSearch
        {
            get
            {
                return FindSearchText(DisplayName, true);
            }
        }

        /// <summary>Sort priority</summary>
        public string SortPriority
        {
            get
            {
                // The leading digit groups rows by type before name in a plain string sort. For
                // example, a store app "Calculator" becomes "3Calculator". Combined flag values
                // fall into "9".
                string? match = ComponentType switch
                {
                    ComponentType.WindowsApp => "1",
                    ComponentType.DesktopApp => "2",
                    ComponentType.StoreApp => "3",
                    ComponentType.SystemApp => "4",
                    ComponentType.FrameworkApp => "5",
                    ComponentType.HiddenApp => "6",
                    ComponentType.OrphanedApp => "7",
                    ComponentType.OrphanedDesktopApp => "8",
                    _ => "9"
                };
                // A null DisplayName concatenates as empty, so the key is then just the digit.
                match += DisplayName;
                return match;
            }
        }

        public RecommendationType Recommendation
        {
            get
            {
                return AppPackage?.Recommendation ?? RecommendationType.None;
            }
        }

        public bool HasNoRecommendation
        {
            get { return AppPackage?.HasNoRecommendation == true; }
        }

        /// <summary>Find text in search context</summary>
        /// <param name="text">Text</param>
        /// <param name="checkForDescription">Check if search text is inside the installed location</param>
        /// <returns>Text with found text highlighted</returns>
        private string FindSearchText(string? text, bool checkForDescription)
        {
            // Set output text
            string outpText = text == null ? String.Empty : text;

            // Check if search text available
            if (!String.IsNullOrEmpty(SearchText))
            {
                // Try to find search text
                string foundText = HighlightText(text, SearchText);

                // Check for desc
                if (checkForDescription && InstalledLocation != null)
                    if (InstalledLocation.ToLower().IndexOf(SearchText) >= 0)
                        foundText += MelsaRa.AppBuster.WinApp.Properties.Resources.Search_SeeDescription;

                outpText = foundText;
            }

            // Check if new or changed
            if (IsNewOrChanged)
                outpText = $"<sb>{outpText}</sb>";

            // Return text
            return outpText;
        }

        /// <summary>Component type</summary>
        public ComponentType ComponentType
        {
            get
            {
                return AppPackage?.ComponentType ?? default;
            }
        }

        /// <summary>Package status text</summary>
        public string Status
        {
            get
            {
                // Check if installed for current user
                if (IsInstalledForCurrentUser == true)
                    return MelsaRa.AppBuster.WinApp.Properties.Resources.AppPackage_Status_Installed;

                // Check if package is available for install
                if (IsAvailableForInstall && IsInstalledForCurrentUser == false)
                    return MelsaRa.AppBuster.WinApp.Properties.Resources.AppPackage_Status_AvailableForInstall;

                // Check if uninstallable
                if (IsUninstallable)
                    return MelsaRa.AppBuster.WinApp.Properties.Resources.AppPackage_Status_CannotBeRemoved;

                // Return empty
                return MelsaRa.AppBuster.WinApp.Properties.Resources.AppPackage_Status_NotAvailable;
            }
        }

        /// <summary>Publisher</summary>
        public string Publisher
        {
            get
            {
                return AppPackage?.Publisher ?? String.Empty;
            }
        }

        /// <summary>Component type</summary>
        public string ComponentTypeText
        {
            get
            {
                switch (ComponentType)
                {
                    case ComponentType.DesktopApp:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_ComponentType_DesktopApp;
                    case ComponentType.HiddenApp:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_ComponentType_HiddenApp;
                    case ComponentType.StoreApp:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_ComponentType_StoreApp;
                    case ComponentType.SystemApp:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_ComponentType_SystemApp;
                    case ComponentType.FrameworkApp:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_ComponentType_FrameworkApp;
                    case ComponentType.WindowsApp:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_ComponentType_WindowsApp;
                    case ComponentType.OrphanedApp:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_ComponentType_OrphanedApp;
                    case ComponentType.OrphanedDesktopApp:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_ComponentType_OrphanedDesktopApp;
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>Recommendation text</summary>
        public string RecommendationText
        {
            get
            {
                switch (Recommendation)
                {
                    case RecommendationType.Optional:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_RecommendationType_Group_Optional;

                    case RecommendationType.Remove:
                        return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_RecommendationType_Group_Remove;
                }

                return MelsaRa.AppBuster.WinApp.Properties.Resources.DataGrid_RecommendationType_Group_None;
            }
        }

        /// <summary>Installed for current user - true/false</summary>
        public bool? IsInstalledForCurrentUser
        {
            get
            {
                return AppPackage?.IsInstalledForCurrentUser;
            }
        }

        /// <summary>Installed by a standard general user</summary>
        public bool UACIsNormalUser
        {
            get
            {
                // This value is always true here and is not derived from the package.
                return true;
            }
        }

        /// <summary>Installed location</summary>
        public string? InstalledLocation
        {
            get
            {
                return AppPackage?.InstalledLocation;
            }
        }

        /// <summary>Installed location with search</summary>
        public string InstalledLocationWithSearch
        {
            get
            {
                return FindSearchText(InstalledLocation, false);
            }
        }

        /// <summary>Version text</summary>
        public string? VersionText
        {
            get
            {
                return AppPackage?.VersionText;
            }
        }

        /// <summary>Version</summary>
        public Version? Version
        {
            get
            {
                return AppPackage?.Version;
            }
        }

        /// <summary>Get platform text</summary>
        /// <param name="processorArchitecture">Processor architecture</param>
        /// <returns>Text</returns>
        private string GetPlatform(System.Reflection.ProcessorArchitecture processorArchitecture)
        {
            switch (processorArchitecture)
            {
                case System.Reflection.ProcessorArchitecture.X86:
                    return MelsaRa.AppBuster.WinApp.Properties.Resources.Platform_x86;
                case System.Reflection.ProcessorArchitecture.Amd64:
                    return MelsaRa.AppBuster.WinApp.Properties.Resources.Platform_x64;
                case System.Reflection.ProcessorArchitecture.Arm:
                    // Arm is shown with the arm64 label.
                    return MelsaRa.AppBuster.WinApp.Properties.Resources.Platform_arm64;
                case System.Reflection.ProcessorArchitecture.MSIL:
                    return MelsaRa.AppBuster.WinApp.Properties.Resources.Platform_neutral;
            }
            return string.Empty;
        }

        /// <summary>Platform text</summary>
        public string PlatformText
        {
            get
            {
                // Only available for Windows app
                if (IsWindowsApp && AppPackage != null)
                {
                    // Add platforms
                    string platforms = string.Empty;
                    // Several architectures can map to the same label, or to an empty one. The
                    // Contains check skips repeats, so x64 twice yields "x64" once, and x86 plus
                    // x64 gives the two labels joined by Platform_plus.
                    foreach (System.Reflection.ProcessorArchitecture platform in AppPackage.PackagePlatforms)
                    {
                        string platformText = GetPlatform(platform);
                        // An empty label is always "contained", so unknown architectures add
                        // nothing.
                        if (!platforms.Contains(platformText))
                        {
                            if (platforms.Length > 0) platforms += MelsaRa.AppBuster.WinApp.Properties.Resources.Platform_plus;
                            platforms += platformText;
                        }
                    }

                    // Set output
                    return platforms;
                }

                // No platform available
                return string.Empty;
            }
        }


        /// <summary>Installed date</summary>
        public DateTime? InstalledDate
        {
            get
            {
                return AppPackage?.InstalledDate;
            }
        }

        /// <summary>Installed date</summary>
        public string? InstalledDateText
        {
            get
            {
                // "F" is the full date and long time pattern of the current culture.
                return AppPackage?.InstalledDate?.ToString("F");
            }
        }

        /// <summary>File size of app</summary>
        public long FileSizeApp
        {
            get
            {
                return AppPackage?.FileSizeApp ?? 0;
            }
        }

        /// <summary>File size of app in text</summary>
        public string FileSizeAppText
        {
            get
            {
                return Converter.ConvertBytes(AppPackage?.FileSizeApp ?? 0, 2, true);
            }
        }

        /// <summary>File size of data</summary>
        public long FileSizeData
        {
            get
            {
                return AppPackage?.FileSizeData ?? 0;
            }
        }

        /// <summary>File size of data in text</summary>
        public string FileSizeDataText
        {
            get
            {
                return Converter.ConvertBytes(AppPackage?.FileSizeData ?? 0, 2, true);
            }
        }

        /// <summary>Description</summary>
        public string Description
        {
            get
            {
                string desc = String.Empty;

                if (AppPackage?.Packages != null)
                {
                    foreach (var package in AppPackage.Packages)
                    {
                        // Each package starts on a line of its own.
                        if (desc.Length > 0) desc += Environment.NewLine;
                        desc += package.Id.Name + Environment.NewLine;
                        desc += package.Id.FullName;
                    }
                }

                return desc;
            }
        }

        /// <summary>Description with search</summary>
        public string DescriptionWithSearch
        {
            get
            {
                return HighlightText(Description, SearchText);
            }
        }

        /// <summary>Orphaned app friendly name (translated via .resw)</summary>
        public string? OrphanedFriendlyName
        {
            get { return ResolveOrphanedResource("_FriendlyName"); }
        }

        /// <summary>Raw uninstaller key name preserved as the original identifier</summary>
        private string? OrphanedOriginalIdentifier
        {
            get { return AppPackage?.OrphanedClassification?.OriginalIdentifier; }
        }

        /// <summary>Original identifier of an orphaned app, null when it equals
        /// the friendly name (case-insensitive) or no friendly name is available</summary>
        public string? OrphanedOriginalName
        {
            get
            {
                // Get original identifier
                string? rawId = OrphanedOriginalIdentifier;
                // Null means there is nothing to show beside the friendly name: no identifier, no
                // friendly name, or both are equal ignoring case.
                if (string.IsNullOrEmpty(rawId)) return null;

                // Get friendly name
                string? friendly = ResolveOrphanedResource("_FriendlyName");
                if (string.IsNullOrEmpty(friendly)) return null;

                return string.Equals(rawId, friendly, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : rawId;
            }
        }

        /// <summary>Vendor + product family (translated via .resw)</summary>
        public string? OrphanedVendorProductFamily
        {
            get { return ResolveOrphanedResource("_VendorProductFamily"); }
        }

        /// <summary>Likely purpose / what the app did (translated via .resw)</summary>
        public string? OrphanedLikelyPurpose
        {
            get { return ResolveOrphanedResource("_LikelyPurpose"); }
        }

        /// <summary>Classification confidence label (localised via .resw)</summary>
        public string? OrphanedConfidence
        {
            get { return ResolveOrphanedConfidence(); }
        }

        /// <summary>Full original description (translated via .resw)</summary>
        public string? OrphanedDescription
        {
            get { return ResolveOrphanedResource("_Description"); }
        }

        /// <summary>Resolve the .resw translation for an orphaned app</summary>
        /// <param name="suffix">Resource key suffix (eg. _FriendlyName)</param>
        /// <returns>Translated string, or null if not resolvable</returns>
        private string? ResolveOrphanedResource(string suffix)
        {
            string? prefix = AppPackage?.OrphanedClassification?.ResourceKeyPrefix;
            // Every orphaned text is looked up as prefix + suffix in the app resources. Without a
            // prefix, none of them can resolve.
            if (string.IsNullOrEmpty(prefix)) return null;
            // ResourceManager returns null for a missing key, which callers treat as "not
            // available".
            return AppBuster.WinApp.Properties.Resources.ResourceManager.GetString(prefix + suffix);
        }

        private string? ResolveOrphanedConfidence()
        {
            OrphanedAppInfo? info = AppPackage?.OrphanedClassification;
            if (info == null) return null;
            // Any confidence other than High or Medium, including Unknown, is labelled Low.
            string key = info.Confidence switch
            {
                OrphanedAppConfidence.High => "Orphaned_Confidence_High",
                OrphanedAppConfidence.Medium => "Orphaned_Confidence_Medium",
                _ => "Orphaned_Confidence_Low",
            };
            return AppBuster.WinApp.Properties.Resources.ResourceManager.GetString(key);
        }

        /// <summary>Total size (map to FileSize)</summary>
        public long TotalSize
        {
            get
            {
                return (AppPackage?.FileSizeApp ?? 0) + (AppPackage?.FileSizeData ?? 0);
            }
        }

        /// <summary>Total size (map to FileSize)</summary>
        public string TotalSizeText
        {
            get
            {
                return Converter.ConvertBytes(TotalSize, 2, true);
            }
        }

        /// <summary>App has segments which can be used by apps</summary>
        public bool AppListEntry
        {
            get
            {
                return AppPackage?.AppListEntry == true;
            }
        }

        /// <summary>Progress of full discover of app package</summary>
        public IProgress<int>? Progress { get; set; } = null;

        /// <summary>Get file size asynchronuosly</summary>
        /// <param name="dataGrid">DataGrid element</param>
        public void GetFileSize(DataGrid dataGrid)
        {
            // Sizes are computed only while FileSizeApp is 0, that is, on first creation or after
            // Refresh has reset it. A package that really has zero bytes is measured again each
            // time.
            if (AppPackage?.FileSizeApp == 0)
            {
                // Progress<T> captures the synchronization context of the thread that creates it.
                // Created here on the UI thread, the callback runs there, so the change
                // notifications reach WPF bindings from the correct thread.
                Progress = new Progress<int>(totalCount =>
                {
                    RaisePropertyChanged("FileSizeApp");
                    RaisePropertyChanged("FileSizeData");
                    RaisePropertyChanged("TotalSize");
                    // The statistics sum the sizes, so they are refreshed as each row's sizes arrive.
                    ParentList?.UpdateStats();
                });

                // The calculation runs on a pool thread so that building the grid is not blocked
                // by disk scans.
                Task task = new Task(() => _GetFileSize(dataGrid));
                task.Start();
            }
        }

        /// <summary>Get file size asynchronously</summary>
        /// <param name="dataGrid">DataGrid element</param>
        private void _GetFileSize(DataGrid dataGrid)
        {
            // Any failure is swallowed. Sizes then remain 0, and no change notification is raised.
            try
            {
                // Get file sizes
                AppPackage?.GetAllFileSizes();

                // Update
                Progress?.Report(0);
            }
            catch { }
        }

        /// <summary>Refresh package, reset filesizes</summary>
        public void Refresh()
        {
            // Reset filesize
            if (AppPackage != null)
            {
                // Zeroing the sizes is what lets the next GetFileSize call measure them again.
                AppPackage.FileSizeApp = 0;
                AppPackage.FileSizeData = 0;

                // Reset prior calc of installed for current user
                AppPackage.IsInstalledForCurrentUser = null;
            }

            // Update fields
            RaisePropertyChanged("FileSizeApp");
            RaisePropertyChanged("FileSizeData");
            RaisePropertyChanged("TotalSize");
            // Status and InstalledFor derive from the reset flag, so they are refreshed together
            // with it.
            RaisePropertyChanged("IsInstalledForCurrentUser");
            RaisePropertyChanged("Status");
            RaisePropertyChanged("InstalledFor");
        }

        /// <summary>App icon background color</summary>
        public SolidColorBrush AppIconBackgroundColorBrush
        {
            get
            {
                string? color = AppPackage?.AppIconBackgroundColor;
                // Without a package colour, a neutral grey that suits the current light or dark
                // theme is used.
                if (color == null || String.IsNullOrEmpty(color))
                {
                    if (MainWindow.AppViewMode == SettingsBase.AppViewModeEnum.Dark)
                    {
                        color = "#303030";
                    }
                    else
                    {
                        color = "#D0D0D0";
                    }
                }
                // ColorConverter throws on a string it cannot parse, so a package colour must be
                // in a WPF colour format such as "#RRGGBB".
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            }
        }

        /// <summary>Is Windows app</summary>
        public bool IsWindowsApp
        {
            get
            {
                return AppPackage?.IsWindowsApp == true;
            }
        }

        /// <summary>Is desktop app</summary>
        public bool IsDesktopApp
        {
            get
            {
                return AppPackage?.IsDesktopApp == true;
            }
        }

        /// <summary>Uninstallable - true/false</summary>
        public bool IsUninstallable
        {
            get
            {
                return AppPackage?.IsUninstallable == true;
            }
        }

        /// <summary>Not uninstallable - true/false</summary>
        public bool IsNotUninstallable
        {
            get
            {
                return IsUninstallable == false;
            }
        }

        /// <summary>Visibility for IsInstalledForCurrentUser</summary>
        public string IsInstalledForCurrentUserVisibility
        {
            get
            {
                if (AppPackage?.IsInstalledForCurrentUser == true)
                    return "Visible";
                else
                    return "Hidden";
            }
        }

        /// <summary>App logo</summary>
        /// <returns>File path or placeholder image</returns>
        public BitmapImage? LogoBitmap
        {
            get
            {
                try
                {
                    // Cache the bitmap
                    if (_LogoBitmap == null)
                    {
                        // The first result is cached, including the placeholder. Later changes to
                        // the package logo are not picked up.
                        _LogoBitmap = AppPackage?.LogoBitmap;
                        if (_LogoBitmap == null)
                            _LogoBitmap = AppIcon.GetIcon($"pack://application:,,,/;component/Resources/placeholders/install-neutral.ico");
                    }

                    // Return bitmap
                    return _LogoBitmap;
                }
                catch
                {
                    // On failure nothing is cached, so the next read tries again.
                    return null;
                }
            }
        }

        /// <summary>Install app</summary>
        public void Install()
        {
            // Install app
            AppPackage?.Install();
        }

        /// <summary>Uninstall app</summary>
        /// <param name="removalType">Removal type</param>
        public void Uninstall(AppPackage.RemovalType removalType)
        {
            // Uninstall app
            AppPackage?.Uninstall(removalType);
        }

        /// <summary>Highlight text</summary>
        /// <param name="text">Text</param>
        /// <param name="search">Search text</param>
        /// <returns>Text</returns>
        private string HighlightText(string? text, string search)
        {
            // Check input
            if (text == null || String.IsNullOrEmpty(text) || String.IsNullOrEmpty(search))
                return text == null ? String.Empty : text;

            // Highlight
            string newText = string.Empty;
            int index = 0;
            // The text is lowered on every pass but the search is not, so the search must be
            // passed in lower case. The original casing of the match is kept in the output. For
            // example, "Foo foo" with "foo" gives "<hl>Foo</hl> <hl>foo</hl>".
            while ((index = text.ToLower().IndexOf(search)) != -1)
            {
                // Add before
                newText += text.Substring(0, index);

                // Add marked text
                newText += "<hl>";
                // The match is cut from the original text, which assumes lower-casing keeps the
                // string length.
                newText += text.Substring(index, search.Length);
                newText += "</hl>";

                // Skip
                text = text.Substring(index + search.Length);
            }

            // Add rest
            newText += text;

            // Set text
            return newText;
        }

        /// <summary>An info class for the AppPackageVM</summary>
        public class Info
        {
            /// <summary>Entry is valid - true/false</summary>
            public bool IsValid
            {
                get
                {
                    // Spacer entries created by GetInfos have neither label nor content and are
                    // therefore invalid.
                    return !String.IsNullOrEmpty(Label) && !String.IsNullOrEmpty(Content);
                }
            }

            /// <summary>Label</summary>
            public string Label { get; set; } = String.Empty;

            /// <summary>Content</summary>
            public string Content { get; set; } = String.Empty;

            /// <summary>Get clipboard text</summary>
            /// <param name="indent">Indent</param>
            /// <returns>Text</returns>
            public string GetClipboardText(int indent)
            {
                string clipBoardText = string.Empty;
                try
                {
                    // Check if content available
                    if (Content != null)
                    {
                        // Get rows of content
                        List<string> lines = new List<string>();
                        // Both CR and LF split lines, and empty entries are dropped, so "\r\n"
                        // does not produce blank rows.
                        lines.AddRange(Content.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries));

                        // Get label to use
                        string label = Label;

                        // Loop through lines and create clipboard text
                        foreach (string line in lines)
                        {
                            // Add line
                            if (clipBoardText.Length > 0)
                                clipBoardText += Environment.NewLine;
                            // This gives label, then the indent spaces, then one space, then the
                            // line. For example, label "Name:", indent 2 and content "a\nb" give
                            // "Name:   a" and "        b".
                            clipBoardText += String.Format("{0}{2} {1}", label, line, new string(' ', indent));

                            // Set new label (empty aligned)
                            label = new string(' ', Label?.Length ?? 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("Error getting clipboard text", ex);
                }

                // Return text
                return clipBoardText;
            }
        }
    }
}
