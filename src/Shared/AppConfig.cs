namespace MelsaRa.AppBuster.WinApp.Shared
{
    /// <summary>Settings of the app list, kept while the program runs.</summary>
    public static class AppConfig
    {
        public static class Settings
        {
            public static bool ShowAvailableAppsForInstall { get; set; } = true;
            public static bool FilterMicrosoftApps { get; set; } = false;
            public static bool ShowSystemApps { get; set; } = false;
        }
    }
}
