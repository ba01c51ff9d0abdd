namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    using System.Windows;

    using MelsaRa.Shared.Lib.UI.Support;


    /// <summary>
    /// Interaktionslogik für ShortGuideDialog.xaml
    /// </summary>
    public partial class ShortGuideDialog : Window
    {
        public ShortGuideDialog()
        {
            InitializeComponent();

            // CenterWindow comes from MelsaRa.Shared.Lib.UI.Support and runs after
            // InitializeComponent, once the XAML has set up the window.
            this.CenterWindow();
        }
    }
}
