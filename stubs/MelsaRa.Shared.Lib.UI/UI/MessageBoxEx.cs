// Stand-in for the maker's shared library (MelsaRa.Shared.Lib.UI): the program's message box.
using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Dialogs
{
    public static class MessageBoxEx
    {
        /// <summary>Shows a message box, owned by the main window when ownedByMainWindow is set.</summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image, bool ownedByMainWindow)
        {
            Window owner = ownedByMainWindow ? Application.Current?.MainWindow : null;
            return owner != null ? MessageBox.Show(owner, text, caption, button, image) : MessageBox.Show(text, caption, button, image);
        }
    }
}
