/*
 * Wraps a SortKeepingDataGrid of app packages and re-raises its selection, mouse and mark-all
 * checkbox events as the control's own events, so a host can subscribe without reaching into the
 * XAML. Each private handler forwards sender and args unchanged and does nothing when no one has
 * subscribed.
 */
namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using MelsaRa.Shared.Lib.UI.Controls;



    /// <summary>
    /// Interaktionslogik für AppPackageDataGridControl.xaml
    /// </summary>
    public partial class AppPackageDataGridControl : UserControl
    {
        public AppPackageDataGridControl()
        {
            InitializeComponent();


            // Named XAML elements exist only after InitializeComponent, so the winget-update
            // element is collapsed here; Collapsed also frees its layout space.
            AppPackage_WingetUpdate.Visibility = Visibility.Collapsed;
        }


        /// <summary>
        /// Gives hosts the inner grid directly, for setting items or reading the selection.
        /// </summary>
        public SortKeepingDataGrid DataGrid
        {
            get { return AppPackageDataGrid; }
        }


        public event SelectionChangedEventHandler GridSelectionChanged;
        public event MouseButtonEventHandler GridMouseLeftButtonUp;
        public event MouseButtonEventHandler GridMouseDoubleClick;

        public event RoutedEventHandler MarkAllChecked;
        public event RoutedEventHandler MarkAllUnchecked;


        private void AppPackageDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An event with no subscribers is null, and invoking it would throw
            // NullReferenceException.
            if (GridSelectionChanged != null)
            {
                GridSelectionChanged(sender, e);
            }
        }

        private void AppPackageDataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (GridMouseLeftButtonUp != null)
            {
                GridMouseLeftButtonUp(sender, e);
            }
        }

        private void AppPackageDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GridMouseDoubleClick != null)
            {
                GridMouseDoubleClick(sender, e);
            }
        }

        private void DataGrid_MarkAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (MarkAllChecked != null)
            {
                MarkAllChecked(sender, e);
            }
        }

        private void DataGrid_MarkAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (MarkAllUnchecked != null)
            {
                MarkAllUnchecked(sender, e);
            }
        }

        private void ActiveSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                // A null IsChecked counts as false, so null becomes true and true becomes false.
                checkBox.IsChecked = !checkBox.IsChecked.GetValueOrDefault();
                // Marking the press handled stops the CheckBox's own click toggle, which would
                // otherwise undo this toggle.
                e.Handled = true;
            }
        }
    }
}
