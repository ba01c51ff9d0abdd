// Stand-in for the maker's shared library (MelsaRa.Shared.Lib.UI): loads an icon or image.
using System;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Support.Icons
{
    public static class AppIcon
    {
        /// <summary>The image at the uri (a file path or a pack uri), read at once and frozen.</summary>
        public static BitmapImage GetIcon(string uri)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }
}
