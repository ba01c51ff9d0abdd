namespace MelsaRa.AppBuster.WinApp
{
    using System.Windows;

    /// <summary>
    /// The application; it opens the MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
