/*
 * Checks that an info entry's clipboard text puts the content after its label and indents each
 * later content line to the column where the first one starts.
 */
using System;
using MelsaRa.AppBuster.WinApp.ViewModel;
using Xunit;

namespace WinApp.Tests
{
    public class AppPackageVMInfoTests
    {
        [Fact]
        public void GetClipboardText_AlignsTheLaterLinesUnderTheFirst()
        {
            AppPackageVM.Info info = new AppPackageVM.Info { Label = "Name:", Content = "first\r\nsecond" };

            // The first content line starts at column 8, after "Name:" and three spaces, so
            // "second" gets eight spaces, and the CRLF inside the content comes out as
            // Environment.NewLine.
            Assert.Equal("Name:   first" + Environment.NewLine + "        second", info.GetClipboardText(2));
        }
    }
}
