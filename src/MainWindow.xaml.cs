/*
 * Hosts the app list: on load the scan fills PackageList and then the PackageListVM built from it
 * on a pool thread, and the filter bar and overview are enabled once it returns. Controls hand
 * their state to PackageListVM, and UpdateStats reads counts and sizes back into the buttons and
 * overview. RunAction runs uninstall or install on a BackgroundWorker beside a modal ActionDialog
 * and rescans when the dialog finishes. UpdateCheckBoxInProgress keeps code-driven changes of the
 * mark-all checkbox from changing the selection.
 */
namespace MelsaRa.AppBuster.WinApp
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;

    using MelsaRa.AppBuster.WinApp.Dialogs;
    using MelsaRa.AppBuster.WinApp.Logic;
    using MelsaRa.AppBuster.WinApp.Shared;
    using MelsaRa.AppBuster.WinApp.ViewModel;
    using MelsaRa.Shared.Lib.Base.Security;
    using MelsaRa.Shared.Lib.Base.Settings;


    /// <summary>
    /// The main window: the list of installed apps with its filters, statistics and details, and the
    /// uninstall and install of the selected apps.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow Instance { get; private set; }

        public static SettingsBase.AppViewModeEnum AppViewMode { get; set; } = SettingsBase.AppViewModeEnum.Light;

        /// <summary>The number of apps the running scan has found.</summary>
        public IProgress<(int, bool)> Progress { get; }

        /// <summary>Set while the uninstall or install may go on; reset, it holds the work between two apps.</summary>
        public ManualResetEvent PauseEvent { get; } = new ManualResetEvent(true);

        public DataGrid AppPackageDataGrid
        {
            get { return AppPackageGridControl.DataGrid; }
        }

        private readonly AppPackageList PackageList = new AppPackageList();
        private readonly AppPackageListVM PackageListVM = new AppPackageListVM();
        /// <summary>
        /// While true, the mark-all Checked and Unchecked handlers ignore the event.
        /// </summary>
        private bool UpdateCheckBoxInProgress;

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;

            // Created on the UI thread, so Progress<T> posts reports from the scan thread back to
            // it; only the count is shown and the bool is ignored.
            Progress = new Progress<(int, bool)>(progress => StatusText.Text = string.Format(Properties.Resources.MainWindow_Status_AppsFound, progress.Item1));
            ShowAvailableAppsCheckBox.IsChecked = AppConfig.Settings.ShowAvailableAppsForInstall;
            FilterMicrosoftAppsCheckBox.IsChecked = AppConfig.Settings.FilterMicrosoftApps;
            ShowSystemAppsCheckBox.IsChecked = AppConfig.Settings.ShowSystemApps;
            // Removing for all users or for the machine needs an administrator.
            RemoveForAllUsersCheckBox.IsEnabled = RemoveForMachineCheckBox.IsEnabled = UserRole.IsAdministrator;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The scan runs on the pool, keeping the window responsive; an exception from it is
            // rethrown here on the UI thread.
            await Task.Run(LoadList);
            // Enabled only after the scan returns, so the filters cannot act on a list still being
            // built.
            FilterBar.IsEnabled = Overview.IsEnabled = true;
        }

        /// <summary>Scans the installed apps and shows them in the grid; runs off the UI thread.</summary>
        private void LoadList()
        {
            // Order matters: the view model is built from PackageList, so the list is filled
            // first.
            PackageList.Init(this);
            PackageListVM.Init(this, PackageList);
        }

        public void SetUpdateCheckBoxInProgress(bool inProgress)
        {
            UpdateCheckBoxInProgress = inProgress;
        }

        /// <summary>Updates the buttons, the mark-all checkbox and the statistics from the list.</summary>
        public void UpdateStats()
        {
            UninstallButton.IsEnabled = PackageListVM.IsUninstallForSelectedAppsPossible;
            InstallButton.IsEnabled = PackageListVM.IsInstallForSelectedAppsPossible;

            // The flag keeps the mark-all handlers from selecting or clearing every app.
            bool inProgress = UpdateCheckBoxInProgress;
            SetUpdateCheckBoxInProgress(true);
            AppPackageGridControl.DataGrid_MarkAllCheckBox.IsChecked = PackageListVM.Selected;
            // Restores the saved value instead of false, so a call made inside another guarded
            // section leaves that guard on.
            SetUpdateCheckBoxInProgress(inProgress);

            // A row counts in every group whose mask shares a bit with its type, so StoreApp |
            // HiddenApp is both installed and hidden, and the five counts can exceed the row
            // total.
            List<AppPackageVM> installed = RowsOfType(ComponentType.WindowsApp | ComponentType.DesktopApp | ComponentType.StoreApp);
            List<AppPackageVM> hidden = RowsOfType(ComponentType.HiddenApp);
            List<AppPackageVM> orphaned = RowsOfType(ComponentType.OrphanedApp | ComponentType.OrphanedDesktopApp);
            List<AppPackageVM> system = RowsOfType(ComponentType.SystemApp);
            List<AppPackageVM> framework = RowsOfType(ComponentType.FrameworkApp);
            Overview.UpdateStatistics(PackageListVM, installed.Count, hidden.Count, orphaned.Count, system.Count, framework.Count);
            Overview.UpdateStorageInfo(PackageListVM, installed, hidden, orphaned, system, framework);
        }

        private List<AppPackageVM> RowsOfType(ComponentType componentType)
        {
            // Example: StoreApp (0x4) & the installed mask (0x7) = 0x4 > 0, so it matches; a type
            // sharing no bit gives 0 and is left out.
            return PackageListVM.Where(p => (p.ComponentType & componentType) > 0).ToList();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            PackageListVM.SetFilter(SearchBox.Text);
        }

        private void ShowItemsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is cast straight to ShowItemsType, so the combo box items must stay in the
            // enum's order.
            PackageListVM.ShowItems = (AppPackageListVM.ShowItemsType)ShowItemsComboBox.SelectedIndex;
        }

        private void GroupCheckBox_Click(object sender, RoutedEventArgs e)
        {
            PackageListVM.SetGroup(GroupCheckBox.IsChecked == true);
        }

        private void SettingCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AppConfig.Settings.ShowAvailableAppsForInstall = ShowAvailableAppsCheckBox.IsChecked == true;
            AppConfig.Settings.FilterMicrosoftApps = FilterMicrosoftAppsCheckBox.IsChecked == true;
            AppConfig.Settings.ShowSystemApps = ShowSystemAppsCheckBox.IsChecked == true;
            PackageListVM.RefreshDataGrid();
        }

        /// <summary>The overview's cards: system and framework show the system apps, the others all apps.</summary>
        private void Overview_NavigateToTab(object sender, EventArgs e)
        {
            // sender carries the card's name as a string; "System" or "Framework" picks System,
            // anything else, a non-string sender included, picks All.
            ShowItemsComboBox.SelectedIndex = (int)(sender is "System" or "Framework" ? AppPackageListVM.ShowItemsType.System : AppPackageListVM.ShowItemsType.All);
        }

        private void MarkAll_Checked(object sender, RoutedEventArgs e)
        {
            if (!UpdateCheckBoxInProgress)
                PackageListVM.SetSelected(true);
        }

        private void MarkAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!UpdateCheckBoxInProgress)
                PackageListVM.SetSelected(false);
        }

        private void AppPackageGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            List<AppPackageVM.Info> infos = (AppPackageDataGrid.SelectedItem as AppPackageVM)?.GetInfos();
            DetailsList.ItemsSource = infos;
            // null > 0 is false, so Copy is off for a null list as for an empty one.
            CopyButton.IsEnabled = infos?.Count > 0;
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // The indent fills up the shorter labels, so all contents start in one column.
            List<AppPackageVM.Info> infos = (List<AppPackageVM.Info>)DetailsList.ItemsSource;
            // Max would throw on an empty list; Copy is enabled only when the list has items.
            // Example: labels of length 4 and 9 give width 9, so the shorter one gets 5 extra
            // padding and both contents start in the same column.
            int labelWidth = infos.Max(info => info.Label.Length);
            Clipboard.SetText(string.Join(Environment.NewLine, infos.Select(info => info.GetClipboardText(labelWidth - info.Label.Length))));
        }

        private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            // The scopes are OR-ed, so several can be chosen together; with none checked, None is
            // passed on.
            AppPackage.RemovalType removalType = AppPackage.RemovalType.None;
            if (RemoveForCurrentUserCheckBox.IsChecked == true)
                removalType |= AppPackage.RemovalType.CurrentUser;
            if (RemoveForAllUsersCheckBox.IsChecked == true)
                removalType |= AppPackage.RemovalType.AllUsers;
            if (RemoveForMachineCheckBox.IsChecked == true)
                removalType |= AppPackage.RemovalType.Machine;
            RunAction(ActionDialog.ActionType.Uninstall, removalType);
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            RunAction(ActionDialog.ActionType.Install, null);
        }

        /// <summary>
        /// Uninstalls or installs the selected apps in a BackgroundWorker while an ActionDialog shows the
        /// progress; closing the finished dialog rebuilds the list.
        /// </summary>
        private void RunAction(ActionDialog.ActionType actionType, AppPackage.RemovalType? removalType)
        {
            // ReportProgress and CancelAsync throw unless these flags are set; the dialog receives
            // the worker through Worker.
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            ActionDialog dialog = new ActionDialog(actionType, removalType) { Owner = this, Worker = worker };
            // Closes the dialog, turns grouping on and rescans on the pool, since the run changed
            // what is installed.
            dialog.FinishProgress = () =>
            {
                dialog.Close();
                GroupCheckBox.IsChecked = true;
                Task.Run(LoadList);
            };

            // The false result of Uninstall or Install becomes args.Cancel, which the completion
            // reports as Cancelled; removalType has a value on the uninstall path.
            worker.DoWork += (s, args) => args.Cancel = actionType == ActionDialog.ActionType.Uninstall
                ? !PackageListVM.Uninstall(worker, removalType.Value)
                : !PackageListVM.Install(worker);
            // The worker was started on the UI thread, so progress and completion handlers run
            // there and may touch the dialog.
            worker.ProgressChanged += dialog.Worker_ProgressChanged;
            worker.RunWorkerCompleted += (s, args) =>
            {
                if (args.Error != null)
                {
                    string message = args.Error.InnerException?.Message ?? args.Error.Message;
                    // Matches only an InstallOrUninstallException with a non-empty
                    // NameOfApplication, turning the text into "name: message".
                    if (args.Error is AppPackageListVM.InstallOrUninstallException { NameOfApplication.Length: > 0 } error)
                        message = error.NameOfApplication + ": " + message;
                    dialog.SetStatus(new ActionDialog.Status { Progress = ActionDialog.Status.ProgressType.AbortedByError, ErrorMessage = message });
                }
                dialog.Worker_RunWorkerCompleted(s, args);
            };

            PauseEvent.Set();
            worker.RunWorkerAsync();
            // Modal: returns once the dialog closes. The worker starts first, and its reports wait
            // on the dispatcher until this dialog's loop handles them.
            dialog.ShowDialog();
        }
    }
}
