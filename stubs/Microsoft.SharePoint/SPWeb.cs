// A stand-in for the SharePoint host, not the real product: a site, its webs, lists and users
// held in memory. The host (example, tests) builds the site and sets SPContext.Current.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public class SPContext
    {
        public SPContext(SPWeb web)
        {
            Web = web;
        }

        /// <summary>The web the host set for the current request.</summary>
        public static SPContext Current { get; set; }

        public SPWeb Web { get; private set; }

        public SPSite Site
        {
            get { return Web.Site; }
        }
    }

    public class SPSite : IDisposable
    {
        private readonly List<SPWeb> webs = new List<SPWeb>();

        internal void Register(SPWeb web)
        {
            webs.Add(web);
        }

        public SPWeb OpenWeb(Guid id)
        {
            SPWeb web = webs.Find(w => w.ID == id);
            if (web == null) throw new SPException("Web not found: " + id);
            return web;
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike SharePoint's SPSite, which releases the
        /// resources it holds.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        public SPWeb(SPSite site, string title)
        {
            ID = Guid.NewGuid();
            Site = site;
            Title = title;
            Lists = new SPListCollection(this);
            AllUsers = new SPUserCollection();
            RegionalSettings = new SPRegionalSettings();
            // Every web starts with locale 1033 in this stub, unlike SharePoint, where a web has
            // the locale it was created with.
            Locale = CultureInfo.GetCultureInfo(1033);
            site.Register(this);
        }

        public Guid ID { get; private set; }
        public SPSite Site { get; private set; }
        public string Title { get; set; }
        public SPListCollection Lists { get; private set; }
        public SPUserCollection AllUsers { get; private set; }
        public SPRegionalSettings RegionalSettings { get; private set; }
        public CultureInfo Locale { get; set; }

        /// <summary>No directory stands behind this site: only its own users are found.</summary>
        public SPUser EnsureUser(string logonName)
        {
            foreach (SPUser user in AllUsers)
            {
                if (String.Equals(user.LoginName, logonName, StringComparison.OrdinalIgnoreCase)) return user;
            }
            throw new SPException("The user does not exist: " + logonName);
        }

        public void Dispose() { }
    }

    public class SPRegionalSettings
    {
        public SPRegionalSettings()
        {
            CalendarType = (short)SPCalendarType.Gregorian;
            TimeZone = new SPTimeZone();
        }

        public short CalendarType { get; set; }
        public short AdjustHijriDays { get; set; }
        public SPTimeZone TimeZone { get; private set; }
        public uint FirstDayOfWeek { get; set; }
        public short FirstWeekOfYear { get; set; }
    }

    public class SPTimeZone
    {
        public ushort ID { get; set; }
    }

    public enum SPCalendarType
    {
        Gregorian = 1
    }

    public class SPUser
    {
        public int ID { get; internal set; }
        public string LoginName { get; internal set; }
        public string Name { get; internal set; }
    }

    public class SPUserCollection : IEnumerable
    {
        private readonly List<SPUser> users = new List<SPUser>();

        public SPUser Add(string loginName, string name)
        {
            SPUser user = new SPUser { ID = users.Count + 1, LoginName = loginName, Name = name };
            users.Add(user);
            return user;
        }

        public SPUser GetByID(int id)
        {
            SPUser user = users.Find(u => u.ID == id);
            if (user == null) throw new SPException("User cannot be found: " + id);
            return user;
        }

        public IEnumerator GetEnumerator()
        {
            return users.GetEnumerator();
        }
    }
}
