// Stand-in for the maker's shared library (MelsaRa.Shared.Lib): the profile (details) lines defined in a program's resources.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base
{
    /// <summary>
    /// One item per resource whose key is "ProfileItem_&lt;order&gt;_&lt;property name&gt;", in key order;
    /// the resource's text is the label. A key ending in "_Separator" names no property.
    /// </summary>
    public class ProfileItems : List<ProfileItem>
    {
        private const string KeyPrefix = "ProfileItem_";
        private const string SeparatorSuffix = "_Separator";

        public ProfileItems(ResourceManager resourceManager)
        {
            ResourceSet resources = resourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true);
            IEnumerable<string> keys = resources.Cast<DictionaryEntry>().Select(entry => (string)entry.Key)
                .Where(key => key.StartsWith(KeyPrefix)).OrderBy(key => key, System.StringComparer.Ordinal);
            foreach (string key in keys)
            {
                Add(new ProfileItem
                {
                    Key = key,
                    Name = IsSeparator(key) ? null : key.Substring(key.IndexOf('_', KeyPrefix.Length) + 1),
                    Label = resourceManager.GetString(key)
                });
            }
        }

        public static bool IsSeparator(string key)
        {
            return key.EndsWith(SeparatorSuffix);
        }
    }

    public class ProfileItem
    {
        public string Key { get; set; }

        /// <summary>Name of the property that gives the content.</summary>
        public string Name { get; set; }

        public string Label { get; set; }
    }
}
