/*
 * Checks that uninstalling a desktop program runs the uninstall string of every product entry it
 * holds. Each entry's command deletes its own temp file, so a file that is gone proves that
 * command ran. The second fact checks that an uninstaller that cannot start, or an empty string,
 * does not stop later entries.
 */
using System.Collections.Generic;
using System.IO;
using MelsaRa.AppBuster.WinApp;
using Xunit;
using static MelsaRa.AppBuster.WinApp.Logic.MSI.ProductBuilder;

namespace WinApp.Tests
{
    public class DesktopUninstallTests
    {
        /// <summary>A desktop program as AppPackageList builds it from registry entries sharing one name.</summary>
        private static AppPackage DesktopProgram(params string[] uninstallStrings)
        {
            // The entry list starts empty, so the package holds exactly one entry per given
            // uninstall string, in the given order.
            AppPackage package = new AppPackage(ComponentType.DesktopApp) { DisplayName = "Tool", ProductProperties = new List<ProductProperties>() };
            foreach (string uninstallString in uninstallStrings)
                package.ProductProperties.Add(new ProductProperties { Name = "Tool", UninstallString = uninstallString });
            return package;
        }

        private static string TempFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(file, "installed");
            return file;
        }

        [Fact]
        public void Uninstall_RunsTheUninstallStringOfEveryEntry()
        {
            string first = TempFile(), second = TempFile();

            // Both files must be gone, which shows the loop ran past the first entry.
            DesktopProgram($"rm \"{first}\"", $"rm \"{second}\"").Uninstall(AppPackage.RemovalType.CurrentUser);

            Assert.False(File.Exists(first));
            Assert.False(File.Exists(second));
        }

        [Fact]
        public void Uninstall_AnUninstallerThatCannotStart_OrAnEmptyUninstallString_DoesNotStopTheNextEntry()
        {
            string file = TempFile();

            // The failing and empty entries come first, so the file is removed only if processing
            // continues past both of them.
            DesktopProgram(Path.Combine(Path.GetTempPath(), "missing-uninstaller.exe"), "", $"rm \"{file}\"").Uninstall(AppPackage.RemovalType.CurrentUser);

            Assert.False(File.Exists(file));
        }
    }
}
