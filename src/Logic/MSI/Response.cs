/*
 * Holds the data sent back for a request: the installed products, the logged-on users and the
 * local user SIDs. Each list starts empty rather than null, so entries can be added directly.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.AppBuster.WinApp.Logic.MSI
{
    public class Response
    {
        public List<Product> InstalledProducts = new List<Product>();

        /// <summary>
        /// One installed application as built by ProductBuilder. RemoveErrorCode and
        /// LastRemoveErrorTime default to 0 and DateTime.MinValue, the same defaults as
        /// ProductProperties, from which they are copied.
        /// </summary>
        public class Product
        {
            public string Icon = string.Empty;
            public string Name = string.Empty;
            public string Descrition = string.Empty;
            public string Publisher = string.Empty;
            public ulong Size;
            public string Version = string.Empty;
            public string Category = string.Empty;
            public string LastVersion = string.Empty;
            public string LastMinorUpdateVersion = string.Empty;
            public bool UpdateAvailable = false;
            public DateTime InstallDate;
            public string Username = string.Empty;
            public bool Uninstallable;
            public string UserSID=string.Empty;
            public string ProductGuid = string.Empty;

            public Int32 RemoveErrorCode = 0;
            public DateTime LastRemoveErrorTime = DateTime.MinValue;
        }

        public List<string> CurrentLoggedOnUsers = new List<string>();

        public List<string> LocalUsersSids = new List<string>();

   
    }
}
