/*
 * A request pairs a Type, listing installed software or removing software, with a string Value.
 */
using System;
using System.Xml.Serialization;

namespace MelsaRa.AppBuster.WinApp.Logic.MSI
{
    public class Request
    {
        /// <summary>
        /// The XmlEnum names equal the member names, so XML serialization writes each value under
        /// its own name.
        /// </summary>
        [Serializable]
        public enum Types
        {
            [XmlEnum("InstalledSoftware")] InstalledSoftware,
            [XmlEnum("RemoveSoftware")] RemoveSoftware
        }

        public Types Type;

        public string Value;

    }
}
