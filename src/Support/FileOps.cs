using System;
using System.Diagnostics;
using System.IO;
using Windows.ApplicationModel;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.WinApp.Support
{
    /// <summary>
    /// File system helpers for package folders.
    /// </summary>
    public static class FileOps
    {
        /// <summary>The Windows folder in lower case; callers lower-case the path they compare with it.</summary>
        public static string WindowsFolderPath { get; } = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();

        /// <summary>The package's folder, or null when Windows throws for it.</summary>
        public static string GetInstalledLocationPathSafe(Package package)
        {
            try
            {
                return package.InstalledLocation.Path;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("GetInstalledLocationPathSafe", ex);
                return null;
            }
        }

        /// <summary>
        /// Takes ownership of the folder tree and grants the Administrators group (by its SID, so any
        /// language works) full access, waiting for each tool to finish.
        /// </summary>
        public static void TakeOnwershipOfFolderAndSubfolders(string folder)
        {
            RunAndWait("takeown.exe", string.Format("/f \"{0}\" /r /d y", folder));
            RunAndWait("icacls.exe", string.Format("\"{0}\" /grant *S-1-5-32-544:F /t /c /q", folder));
        }

        private static void RunAndWait(string fileName, string arguments)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(fileName, ex);
            }
        }

        /// <summary>Sum of the lengths of all files below the folder, skipping what can't be read; 0 when it is missing.</summary>
        public static long GetFolderSize(string folder)
        {
            if (!Directory.Exists(folder))
                return 0;

            EnumerationOptions options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            long size = 0;
            foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*", options))
            {
                try
                {
                    size += file.Length;
                }
                catch { }
            }
            return size;
        }
    }
}
