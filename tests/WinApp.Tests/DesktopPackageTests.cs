/*
 * Tests how a package finds its size, folder and family-name matches. Helpers build a desktop
 * package with one product entry and a fresh temporary install folder holding 500 bytes of files.
 * The facts check that a nonzero estimated size wins over measuring the folder and that a location
 * is kept only when the folder exists. Others check that quoted commands, paths with a trailing
 * comma index and bare folders all reduce to the containing folder, and that family names match by
 * a trailing-star prefix or as a whole, ignoring case.
 */
using System.Collections.Generic;
using System.IO;
using MelsaRa.AppBuster.WinApp;
using Xunit;
using static MelsaRa.AppBuster.WinApp.Logic.MSI.ProductBuilder;

namespace WinApp.Tests
{
    public class DesktopPackageTests
    {
        /// <summary>
        /// The size goes into the only product entry, and the location is assigned after
        /// construction, so the tests read back whatever the InstalledLocation property keeps of
        /// it.
        /// </summary>
        private static AppPackage DesktopProgram(ulong estimatedSize, string installLocation)
        {
            AppPackage package = new AppPackage(ComponentType.DesktopApp)
            {
                ProductProperties = new List<ProductProperties> { new ProductProperties { Name = "Tool", Size = estimatedSize } }
            };
            package.InstalledLocation = installLocation;
            return package;
        }

        /// <summary>
        /// Each call makes a new temp folder with a 300-byte file at the top and a 200-byte file in
        /// a subfolder, so a measured size of 500 proves nested files are counted.
        /// </summary>
        private static string InstallFolder()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(folder, "tool.exe"), new byte[300]);
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllBytes(Path.Combine(folder, "data", "tool.dat"), new byte[200]);
            return folder;
        }

        [Fact]
        public void GetAllFileSizes_TakesTheEstimatedSize_ElseTheSizeOfTheInstallFolder()
        {
            AppPackage estimated = DesktopProgram(4096, InstallFolder());
            AppPackage measured = DesktopProgram(0, InstallFolder());

            estimated.GetAllFileSizes();
            measured.GetAllFileSizes();

            Assert.Equal(4096, estimated.FileSizeApp);
            // An estimated size of 0 makes the package measure the folder instead: 300 + 200 =
            // 500.
            Assert.Equal(500, measured.FileSizeApp);
        }

        [Fact]
        public void InstalledLocation_IsAnExplicitFolderThatExists_ElseNull()
        {
            string folder = InstallFolder();

            Assert.Equal(folder, DesktopProgram(0, folder).InstalledLocation);
            // A path below a folder that does not exist comes back as null, not as the string that
            // was set.
            Assert.Null(DesktopProgram(0, Path.Combine(folder, "missing", "tool")).InstalledLocation);
        }

        [Fact]
        public void SanitizeFolderPath_GivesTheFolder()
        {
            string folder = InstallFolder();
            string exe = Path.Combine(folder, "tool.exe");

            // A quoted executable followed by switches, an executable with ",0" after it, and the
            // folder itself must all give the same folder.
            Assert.Equal(folder, AppPackage.SanitizeFolderPath($"\"{exe}\" /uninstall /quiet"));
            Assert.Equal(folder, AppPackage.SanitizeFolderPath(exe + ",0"));
            Assert.Equal(folder, AppPackage.SanitizeFolderPath(folder));
        }

        /// <summary>
        /// A trailing star turns the rest into a case-insensitive prefix, so "Contoso" fails for
        /// being shorter than "Contoso.App"; without a star the whole name must match, still
        /// ignoring case.
        /// </summary>
        [Theory]
        [InlineData("Contoso.App*", "contoso.app_8wekyb3d8bbwe", true)]
        [InlineData("Contoso.App*", "Contoso.Other_8wekyb3d8bbwe", false)]
        [InlineData("Contoso.App*", "Contoso", false)]
        [InlineData("Contoso.App_8wekyb3d8bbwe", "CONTOSO.APP_8WEKYB3D8BBWE", true)]
        public void CheckBeginningOfFamilyName_MatchesAPrefixPatternOrTheWholeNameIgnoringCase(string familyName, string candidate, bool expected)
        {
            AppPackage package = new AppPackage(ComponentType.WindowsApp) { FamilyName = familyName };

            Assert.Equal(expected, package.CheckBeginningOfFamilyName(candidate));
        }
    }
}
