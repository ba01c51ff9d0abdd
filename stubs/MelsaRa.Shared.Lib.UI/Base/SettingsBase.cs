// Stand-in for the maker's shared library (MelsaRa.Shared.Lib): the settings types the program uses.
namespace MelsaRa.Shared.Lib.Base.Settings
{
    public class SettingsBase
    {
        public enum AppViewModeEnum { Light, Dark }
    }
}
