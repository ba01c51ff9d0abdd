namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// The logo of the AppPackageVM in its DataContext, on the app's icon background.
    /// </summary>
    public partial class IconControl : UserControl
    {
        public IconControl()
        {
            InitializeComponent();
        }
    }
}
