using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Windows.ApplicationModel;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.WinApp.Logic
{
    class AppxManifestInfo
    {
        public string InstalledLocation { get; set; }
        public string DisplayName { get; set; }
        public string Publisher { get; set; }
        public string LogoPath { get; set; }
        public string AppListEntry { get; set; }
        public string Executable { get; set; }
        public string BackgroundColor { get; set; }

        public void GetMetroAppname(Package winPackage)
        {
            try
            {
                Internals.Log?.Debug("GetMetroAppname: GetInstalledLocationPathSafe");
                string path = Support.FileOps.GetInstalledLocationPathSafe(winPackage);

                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                InstalledLocation = path;
                Internals.Log?.Debug("GetMetroAppname: Path: {0}", path);
           
                if (File.Exists(path + "\\AppxManifest.xml"))
                {
                    var xmldoc = new XmlDocument();
                    xmldoc.Load(path + "\\AppxManifest.xml");

                    if (xmldoc.GetElementsByTagName("Framework")[0] != null && xmldoc.GetElementsByTagName("Framework")[0].InnerText.ToLower() == "true")
                    {
                        DisplayName = "";
                        return;
                    }

                    if (xmldoc.GetElementsByTagName("PublisherDisplayName").Count > 0)
                    {
                        Publisher = xmldoc.GetElementsByTagName("PublisherDisplayName")[0].InnerText;
                    }
      
                    if (xmldoc.GetElementsByTagName("Logo").Count > 0)
                    {
                        LogoPath = FindFittingLogo(path, xmldoc.GetElementsByTagName("Logo")[0].InnerText.ToLower());
                    }

                    if (xmldoc.GetElementsByTagName("uap:VisualElements").Count > 0)
                    {
                        try
                        {
                            var node = xmldoc.GetElementsByTagName("uap:VisualElements")[0];

                            if (node.Attributes["AppListEntry"] != null)
                            {
                                AppListEntry = node.Attributes["AppListEntry"].Value;
                            }

                            if (node.Attributes["BackgroundColor"] != null)
                            {
                                BackgroundColor = node.Attributes["BackgroundColor"].Value;
                            }
                        }
                        catch { }
                    }


                     if (xmldoc.GetElementsByTagName("m2:VisualElements").Count > 0)
                    {
                        try
                        {
                            var node = xmldoc.GetElementsByTagName("m2:VisualElements")[0];

                            if (node.Attributes["AppListEntry"] != null)
                            {
                                AppListEntry = node.Attributes["AppListEntry"].Value;
                            }

                            if (node.Attributes["BackgroundColor"] != null)
                            {
                                BackgroundColor = node.Attributes["BackgroundColor"].Value;
                            }

                        }
                        catch { }
                    }

                    if (xmldoc.GetElementsByTagName("Application").Count > 0)
                    {
          
                        try
                        {
                            var nodeList = xmldoc.GetElementsByTagName("Application");
                            if (nodeList != null && nodeList.Count > 0)
                            {
                                var node = nodeList[0];
                                if (node != null)
                                {
                                    var attr = node.Attributes["Executable"];
                                    if (attr != null)
                                    {
                                        Executable = Path.Combine(path, attr.Value.ToLower());
                                    }
                                }
                            }
                        }
                        catch {  }
                    }

                    string displayname = xmldoc.GetElementsByTagName("DisplayName")[0].InnerText;
                    var identity = xmldoc.GetElementsByTagName("Identity")[0].Attributes["Name"].Value;
                    string name = "";


                    if (!displayname.Contains("ms-resource"))
                    {
                        if (displayname.Equals("Xbox TCUI", StringComparison.InvariantCultureIgnoreCase))
                        {
                            DisplayName = "Xbox Live";
                        }
                        else
                        {
                            DisplayName = displayname;
                        }
                        return;
                    }

                    if (xmldoc.GetElementsByTagName("Application").Count > 0)
                    {
                        foreach (XmlElement appnode in xmldoc.GetElementsByTagName("Application"))
                        {
                            if (appnode.GetElementsByTagName("m2:VisualElements").Count > 0)
                            {
                                var node = appnode.GetElementsByTagName("m2:VisualElements")[0];

                                if (node.Attributes["DisplayName"] != null)
                                {
                                    displayname = node.Attributes["DisplayName"].Value;
                                }

                                if (displayname.Contains("AppName"))
                                {
                                    displayname = displayname.Replace("AppName", "AppTitle");
                                }

                                // A plain name, not a resource reference, is the display name itself.
                                name = displayname.Contains("ms-resource") ? ExtractDisplayName(path, winPackage, displayname) : displayname;
                                if (name != "")
                                {
                                    DisplayName = name;
                                    return;
                                }
                            }
                        }
                    }

                    name = ExtractDisplayName(path, winPackage, displayname);
                    if (name != "")
                    {
                        DisplayName = name;
                        return;
                    }

                    name = GetName(path, displayname, identity);
                    if (name != "")
                    {
                        DisplayName = name;
                        return;
                    }

                    if (!string.IsNullOrEmpty(Executable))
                    {
                        FileVersionInfo FileVersion = FileVersionInfo.GetVersionInfo(Executable);
                        if (FileVersion.FileDescription != string.Empty)
                        {
                            DisplayName = FileVersion.FileDescription;
                        }
                    }
                }
            }
            catch { }
        }

        private static string FindFittingLogo(string path, string file)
        {
            string logoFile = Path.Combine(path, file);

            string filename = Path.GetFileName(logoFile);

            if (File.Exists(logoFile))
            {
                return logoFile;
            }

            string foundFile = ScanFolder(path, filename);
            if (foundFile != "")
            {
                return foundFile;
            }

            int lastIndexOfDot = filename.LastIndexOf(".", filename.Length);
            if (lastIndexOfDot >= 0)
            {
                string fileSearchExpression = filename.Substring(0, lastIndexOfDot) + ".*.png";
                foundFile = ScanFolder(path, fileSearchExpression);
                if (foundFile != "")
                {
                    return foundFile;
                }
            }

            return "";

        }

        private static string ScanFolder(string folder, string fileToFind)
        {
#if !NETFX_CORE
            fileToFind = fileToFind.ToLowerInvariant(); // always do case insensitive compares

            Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>();
            DirectoryInfo dirInfo = new DirectoryInfo(folder);

            Internals.Log?.Debug("ScanFolder: {0}, fileToFind: {1}",folder,fileToFind);

            stack.Push(dirInfo);

            while (stack.Count > 0)
            {
                var dir = stack.Pop();

                try
                {
                    foreach (var dirs in dir.GetDirectories())
                    {
                        stack.Push(dirs);
                    }
                }
                catch (Exception x)
                {
                    Internals.Log?.Debug(x.ToString());
                }

                try
                {
                    FileInfo[] fileInfoArr = dir.GetFiles(fileToFind);
                    foreach (FileInfo fileInfo in fileInfoArr)
                    {
                        Internals.Log?.Debug("ScanFolder - file found: {0}",fileInfo.FullName);
                        return fileInfo.FullName;
                    }
                }
                catch (Exception x2)
                {
                    Internals.Log?.Debug(x2.ToString());
                }
            }
#endif
            Internals.Log?.Debug("ScanFolder - no file found");
            return "";
        }

        private static string GetName(string dir, string name, string identity)
        {
            var outBuff = new StringBuilder(1024);

            if (NativeMethods.SHLoadIndirectString("@{" + Path.GetFileName(dir) + "? ms-resource://" + CleanSlashes(identity + "/resources/" + name.Split(':')[1]) + "}", outBuff, outBuff.Capacity, IntPtr.Zero) == 0)
            {
                return outBuff.ToString();
            }

            if (NativeMethods.SHLoadIndirectString("@{" + Path.GetFileName(dir) + "? ms-resource://" + CleanSlashes(identity + "/" + name.Split(':')[1]) + "}", outBuff, outBuff.Capacity, IntPtr.Zero) == 0)
            {
                return outBuff.ToString();
            }

            if (NativeMethods.SHLoadIndirectString("@{" + Path.GetFileName(dir) + "? ms-resource://" + CleanSlashes(name.Split(':')[1]) + "}", outBuff, outBuff.Capacity, IntPtr.Zero) == 0)
            {
                return outBuff.ToString();
            }

            return "";
        }

        private static string CleanSlashes(string text)
        {
            text = text.Replace("//", "/").Replace("//", "/");
            if (text.Length > 0 && text[0] == '/')
            {
                text = text.Substring(1);
            }

            return text;
        }

        private static string ExtractDisplayName(string dir, Package package, string displayname)
        {
            string priFile = Path.Combine(dir, "resources.pri");
            string keyToFind1 = String.Format("ms-resource://{0}/resources/{1}", package.Id.Name, displayname.Split(':')[1]);

            string retValue = NativeMethods.ExtractStringFromPRIFile(priFile, keyToFind1);

            if (!string.IsNullOrWhiteSpace(retValue))
            {
                return retValue;
            }

            var tmpKey = String.Concat(displayname.Split(':').Skip(1));
            string keyToFind2 = String.Format("ms-resource://{0}/{1}", package.Id.Name, tmpKey);
            retValue = NativeMethods.ExtractStringFromPRIFile(priFile, keyToFind2);

            // Unresolved gives "", so that the callers go on to the next lookup.
            return retValue ?? "";
        }
    }
}
