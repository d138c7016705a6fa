// A stand-in for the SharePoint host, not the real product: localized strings read from the
// resource "<file>.resources" embedded in a loaded assembly, ISO 8601 dates and HTML encoding.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        private static readonly Dictionary<string, ResourceManager> managers = new Dictionary<string, ResourceManager>();

        /// <summary>
        /// "$Resources:Key" or "$Resources:File,Key" becomes the string in the culture of the
        /// LCID; any other text, or a key the file lacks, comes back as it is.
        /// </summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            const string prefix = "$Resources:";
            if (source == null || !source.StartsWith(prefix)) return source;
            string key = source.Substring(prefix.Length);
            string file = defaultResourceFile;
            int comma = key.IndexOf(',');
            if (comma >= 0)
            {
                file = key.Substring(0, comma);
                key = key.Substring(comma + 1);
            }
            ResourceManager manager = Manager(file);
            string value = manager == null ? null : manager.GetString(key, CultureInfo.GetCultureInfo((int)language));
            return value ?? source;
        }

        private static ResourceManager Manager(string file)
        {
            lock (managers)
            {
                ResourceManager manager;
                if (!managers.TryGetValue(file, out manager))
                {
                    var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                        !a.IsDynamic && a.GetManifestResourceNames().Contains(file + ".resources"));
                    if (assembly == null) return null;
                    manager = new ResourceManager(file, assembly);
                    managers[file] = manager;
                }
                return manager;
            }
        }

        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static DateTime CreateDateTimeFromISO8601DateTimeString(string isoDateTime)
        {
            return DateTime.ParseExact(isoDateTime.TrimEnd('Z'), new[] { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }

    public static class SPEncode
    {
        public static string HtmlEncode(string keyOrValueToEncode)
        {
            return HttpUtility.HtmlEncode(keyOrValueToEncode);
        }
    }
}
