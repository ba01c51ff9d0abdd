/*
 * Shows a progress window for a batch of package installs or uninstalls run by a BackgroundWorker
 * owned by the caller. The caller hooks Worker_ProgressChanged and Worker_RunWorkerCompleted to
 * that worker, and each progress report carries a Status that SetStatus turns into text, progress
 * bar and icon updates. A cancel request from the button or the window's close box is only stored
 * as a flag. It is acted on at the next progress report, where the user confirms while
 * MainWindow's PauseEvent is reset. After completion, FinishRun turns the cancel button into a
 * close button that invokes FinishProgress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using MelsaRa.AppBuster.WinApp.ViewModel;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using RemovalType = MelsaRa.AppBuster.WinApp.AppPackage.RemovalType;



namespace MelsaRa.AppBuster.WinApp.Dialogs;


/// <summary>
/// Dialog to show progress when installing or uninstalling packages.
/// </summary>
public partial class ActionDialog
{
    #region Properties

    /// <summary>
    /// Gets or sets the worker.
    /// </summary>
    public BackgroundWorker? Worker { get; set; }

    /// <summary>
    /// Gets or sets the finish progress action.
    /// </summary>
    public Action? FinishProgress { get; set; }
    #endregion

    #region Private fields

    /// <summary>
    /// Chooses between the install and uninstall wording in the constructor and in every SetStatus
    /// message.
    /// </summary>
    private ActionDialog.ActionType _ActionType { get; set; }

    /// <summary>
    /// Flag set of scopes for an uninstall. It is only read when building the initial action text,
    /// and may be null for installs.
    /// </summary>
    private RemovalType? _RemovalType { get; set; }

    /// <summary>
    /// Becomes true only in FinishRun. Until then, closing the window is refused and the cancel
    /// button asks for confirmation instead of closing.
    /// </summary>
    private bool Finished;
    /// <summary>
    /// Pending cancel request. Set by the button or the close box, and cleared by
    /// Worker_ProgressChanged when it shows the confirmation prompt.
    /// </summary>
    private bool ShouldAskUserToCancel;
    #endregion


    #region Constructors

    /// <summary>
    /// Construct a new ActionDialog.
    /// </summary>
    public ActionDialog(ActionDialog.ActionType actionType, RemovalType? removalType)
    {
        InitializeComponent();
        // Centring runs right after InitializeComponent, before the title and text are filled in.
        WindowEx.CenterWindow(this);

        _ActionType = actionType;
        _RemovalType = removalType;

        //Build the title and the action text
        if (_ActionType == ActionDialog.ActionType.Install)
        {
            Title = Properties.Resources.PackageDialog_Title_Install;
            TextBlockHelper.SetFormattedText(Action, Properties.Resources.ActionDialog_Action_Install);
        }
        else
        {
            Title = Properties.Resources.PackageDialog_Title_Uninstall;

            var text = Properties.Resources.ActionDialog_Action_Uninstall;
            var more = false;
            // Each selected scope is appended in a fixed order, with a separator only between two
            // scopes. For example, CurrentUser plus Machine gives user text,
            // separator, machine text. A null removal type adds no scope text.
            if ((_RemovalType & RemovalType.CurrentUser) == RemovalType.CurrentUser)
            {
                text += Properties.Resources.ActionDialog_Action_Uninstall_CurrentUser;
                more = true;
            }
            if ((_RemovalType & RemovalType.AllUsers) == RemovalType.AllUsers)
            {
                if (more)
                    text += Properties.Resources.ActionDialog_Action_Uninstall_Separator;

                text += Properties.Resources.ActionDialog_Action_Uninstall_AllUser;
                more = true;
            }
            if ((_RemovalType & RemovalType.Machine) == RemovalType.Machine)
            {
                if (more)
                    text += Properties.Resources.ActionDialog_Action_Uninstall_Separator;

                text += Properties.Resources.ActionDialog_Action_Uninstall_Machine;
            }

            TextBlockHelper.SetFormattedText(Action, text);
        }
    }

    #endregion


    #region Private Methods

    /// <summary>
    /// Switches on status.Progress and changes only the controls tied to that stage. Count, name
    /// and package fields are read only by the stages that use them, so a CancelledByUser status
    /// built with just Progress set is valid.
    /// </summary>
    public void SetStatus(Status status)
    {
        //Update the dialog
        switch (status.Progress)
        {
            case Status.ProgressType.Running:
                AppsCount.Text = string.Format(Properties.Resources.ActionDialog_AppsCount_Msg, status.CurrentCount, status.TotalCount);
                // For example, CurrentCount 3 and TotalCount 10 put the bar at 3 of 10 and format
                // both numbers into the count text.
                AppsCountProgressBar.Value = status.CurrentCount;
                AppsCountProgressBar.Maximum = status.TotalCount;
                CurrentApp.Text = status.AppName;
                IconControl.DataContext = status.Package;
                break;

            case Status.ProgressType.CancelledByUser:
                TextBlockHelper.SetFormattedText(Action
                    , _ActionType == ActionDialog.ActionType.Install ?
                            Properties.Resources.ActionDialog_Action_Install_CancelledByUser :
                            Properties.Resources.ActionDialog_Action_Uninstall_CancelledByUser);
                break;

            case Status.ProgressType.AbortedByError:
                TextBlockHelper.SetFormattedText(Action
                    , _ActionType == ActionDialog.ActionType.Install ?
                            Properties.Resources.ActionDialog_Action_Install_Error :
                            Properties.Resources.ActionDialog_Action_Uninstall_Error);
                
                // The error message and its caption start hidden and are shown only for this
                // stage.
                ActionDialog_Message.Visibility = ActionDialog_Message_Desc.Visibility = Visibility.Visible;
                ActionDialog_Message.Text = status.ErrorMessage;
                break;

            case Status.ProgressType.FinishedPackage:
                if (status.Package != null)
                {
                    // Deselects the package that has just been handled and refreshes it, so its
                    // view model shows its new state.
                    status.Package.Selected = false;
                    status.Package.Refresh();
                }
                break;

            case Status.ProgressType.Finished:
                TextBlockHelper.SetFormattedText(Action
                    , _ActionType == ActionDialog.ActionType.Install ?
                            Properties.Resources.ActionDialog_Action_Install_Finished :
                            Properties.Resources.ActionDialog_Action_Uninstall_Finished);

                // Hides the current app area and fills the bar by setting Value to TotalCount.
                CurrentAppLabel.Visibility = CurrentAppGrid.Visibility = Visibility.Hidden;
                AppsCountProgressBar.Value = status.TotalCount;
                AppsCountProgressBar.Maximum = status.TotalCount;
                break;
        }
    }


    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops repeat requests. Worker_ProgressChanged enables it again
        // after the prompt. Once the run has finished, it stays disabled after FinishProgress is
        // invoked.
        CancelButton.IsEnabled = false;

        if (!Finished)
            ShouldAskUserToCancel = true;
        else
            FinishProgress?.Invoke();
    }

    #endregion


    #region Public Methods

    public void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
        // Expects the worker to pass a Status as UserState. Any other value makes this cast throw.
        var status = (Status)e.UserState!;
        SetStatus(status);
        
        //Execute if a cancel was requested
        if (ShouldAskUserToCancel)
        {
            // The event is reset before the modal prompt. On Yes it stays reset and the worker is
            // asked to cancel. On No it is set again.
            MainWindow.Instance?.PauseEvent?.Reset();

            ShouldAskUserToCancel = false;
            if (MessageBoxEx.Show(MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Cancel_Msg, MelsaRa.AppBuster.WinApp.Properties.Resources.ActionDialog_Cancel_Title, MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
            {
                Worker?.CancelAsync();
                // Shows the cancelled wording at once instead of waiting for the worker to report
                // it.
                SetStatus(new ActionDialog.Status { Progress = ActionDialog.Status.ProgressType.CancelledByUser });
            }
            else
                MainWindow.Instance?.PauseEvent?.Set();

            CancelButton.IsEnabled = true;
        }
    }


    public void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        FinishRun(e.Cancelled);
    }


    /// <summary>
    /// Marks the run as finished and relabels the button as Close, so the next click goes to
    /// FinishProgress through CancelButton_Click.
    /// </summary>
    public void FinishRun(bool cancelled)
    {
        CancelButton.IsEnabled = true;
        CancelButton.Content = Properties.Resources.Button_Close;
        Finished = true;
    }


    /// <summary>
    /// Keeps the window open while work is running and turns the close attempt into a cancel
    /// request for the next progress report.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!Finished)
        {
            ShouldAskUserToCancel = true;
            e.Cancel = true;
        }
    }
    #endregion


    #region Nested Classes

    /// <summary>
    /// Progress status
    /// </summary>
    public class Status
    {
        /// <summary>
        /// The type of progress.
        /// </summary>
        public enum ProgressType
        {
            Running,
            CancelledByUser,
            FinishedPackage,
            Finished,
            AbortedByError
        };

        // Members
        public int CurrentCount { get; set; } = 0;

        public int TotalCount { get; set; } = 0;

        /// <summary>
        /// Computed from Package on each read. It is null when no package is set.
        /// </summary>
        public string? AppName => (Package?.DisplayName);

        public AppPackageVM? Package { get; set; } = null;

        public ProgressType Progress { get; set; } = ProgressType.Running;

        public string? ErrorMessage { get; set; } = null;
    }
    #endregion

    /// <summary>
    /// Only Install selects install wording. Every other value takes the uninstall branches.
    /// </summary>
    public enum ActionType
    {
        Install,
        Uninstall
    }
}
