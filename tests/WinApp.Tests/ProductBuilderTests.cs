/*
 * Tests building a product response from properties and infos. Version fields are raised to the
 * installed version when that is newer, or when their own value does not parse as a version. The
 * product GUID in braces is read out of an MsiExec uninstall string. The per-user case is
 * uninstallable only for the user name SYSTEM with an MsiExec string.
 */
using MelsaRa.AppBuster.WinApp.Logic.MSI;
using Xunit;

namespace WinApp.Tests
{
    public class ProductBuilderTests
    {
        [Fact]
        public void Do_RaisesTheLastVersionsToANewerInstalledVersion_AndTakesTheGuidFromTheUninstallString()
        {
            ProductBuilder.ProductProperties properties = new ProductBuilder.ProductProperties { Name = "Tool", UninstallString = "MsiExec.exe /X{11111111-2222-3333-4444-555555555555}" };
            // LastVersion 2.0 is below the installed 2.1, and the minor-update value cannot be
            // parsed, so both end up as 2.1.
            ProductBuilder.ProductInfos infos = new ProductBuilder.ProductInfos { InstalledVersion = "2.1", LastVersion = "2.0", LastMinorUpdateVersion = "not a version" };

            Response.Product product = ProductBuilder.Do(properties, infos);

            Assert.Equal("2.1", product.LastVersion);
            Assert.Equal("2.1", product.LastMinorUpdateVersion);
            Assert.Equal("{11111111-2222-3333-4444-555555555555}", product.ProductGuid);
        }

        /// <summary>
        /// Either a user name other than SYSTEM or an uninstall string that is a plain executable
        /// path is enough to make the product not uninstallable.
        /// </summary>
        [Theory]
        [InlineData("SYSTEM", "MsiExec.exe /X{11111111-2222-3333-4444-555555555555}", true)]
        [InlineData("bob.PC", "MsiExec.exe /X{11111111-2222-3333-4444-555555555555}", false)]
        [InlineData("system", @"C:\Tool\uninstall.exe", false)]
        public void Do_ForAUser_IsUninstallableOnlyForSystemWithAnMsiexecString(string username, string uninstallString, bool expected)
        {
            ProductBuilder.ProductProperties properties = new ProductBuilder.ProductProperties { Name = "Tool", Username = username, UninstallString = uninstallString };

            Assert.Equal(expected, ProductBuilder.Do(properties).Uninstallable);
        }
    }
}
