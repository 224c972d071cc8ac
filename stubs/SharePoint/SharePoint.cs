// Stand-in for the SharePoint server, which can't be had here: only the members that the web part calls.
// Its content is the XML file named by the environment variable SHAREPOINT_CONTENT (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        private readonly string url;
        private readonly XElement site;
        private readonly string siteUrl;

        // The site collection whose URL begins url; like SharePoint, throws where there is none.
        public SPSite(string url)
        {
            this.url = url;
            site = XDocument.Load(Environment.GetEnvironmentVariable("SHAREPOINT_CONTENT")).Root.Elements("Site")
                .Where(s => Begins((string)s.Attribute("Url"), url))
                .OrderByDescending(s => ((string)s.Attribute("Url")).Length).FirstOrDefault()
                ?? throw new FileNotFoundException("No site collection was found at " + url + ".");
            siteUrl = ((string)site.Attribute("Url")).TrimEnd('/');
        }

        public override string ToString()
        {
            return "SPSite Url=" + siteUrl;
        }

        // The deepest web whose URL begins the URL given to the constructor.
        public SPWeb OpenWeb()
        {
            return new SPWeb(Webs().Where(w => Begins(WebUrl(w), url)).OrderByDescending(w => WebUrl(w).Length).FirstOrDefault());
        }

        // A URL that begins with "/" is server-relative, any other relative to the site collection.
        public SPWeb OpenWeb(string relativeUrl)
        {
            string full = relativeUrl.StartsWith("/")
                ? new Uri(siteUrl).GetLeftPart(UriPartial.Authority) + relativeUrl
                : siteUrl + "/" + relativeUrl;
            return new SPWeb(Webs().FirstOrDefault(w => WebUrl(w) == full.TrimEnd('/')));
        }

        /// <summary>
        /// Releases nothing in this stub, unlike SharePoint's SPSite, whose Dispose frees the
        /// resources it holds.
        /// </summary>
        public void Dispose()
        {
        }

        private IEnumerable<XElement> Webs()
        {
            return site.Elements("Web");
        }

        private string WebUrl(XElement web)
        {
            string relative = (string)web.Attribute("Url");
            return siteUrl + (relative == "" ? "" : "/" + relative);
        }

        private static bool Begins(string prefix, string url)
        {
            prefix = prefix.TrimEnd('/');
            return url.TrimEnd('/') == prefix || url.StartsWith(prefix + "/");
        }
    }

    public class SPWeb : IDisposable
    {
        private readonly XElement web;

        internal SPWeb(XElement web)
        {
            this.web = web;
        }

        public bool Exists => web != null;

        public SPListCollection Lists => new SPListCollection(web);

        /// <summary>
        /// Empty here, unlike SharePoint's SPWeb, whose Dispose frees its resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPListCollection
    {
        private readonly XElement web;

        internal SPListCollection(XElement web)
        {
            this.web = web;
        }

        public SPList this[string title]
        {
            get
            {
                XElement list = web?.Elements("List").FirstOrDefault(l => (string)l.Attribute("Title") == title)
                    ?? throw new ArgumentException("List '" + title + "' does not exist at this web.");
                return new SPList(list);
            }
        }
    }

    public class SPList
    {
        private readonly XElement list;

        internal SPList(XElement list)
        {
            this.list = list;
        }

        // CAML as the web part writes it: <Where><Eq><FieldRef Name='F' /><Value Type='Text'>v</Value></Eq></Where>.
        public SPListItemCollection GetItems(SPQuery query)
        {
            IEnumerable<XElement> items = list.Elements("Item");
            XElement where = string.IsNullOrEmpty(query.Query) ? null : XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where");
            if (where != null)
            {
                // Only a single Eq is honoured and values are compared as plain strings whatever
                // their Type, unlike SharePoint's CAML, which also takes And, Or, Contains and
                // other operators.
                XElement eq = where.Element("Eq") ?? throw new NotSupportedException("Only <Eq> is supported in <Where>.");
                string field = (string)eq.Element("FieldRef").Attribute("Name");
                string value = (string)eq.Element("Value");
                if (!items.Any(i => i.Element(field) != null))
                {
                    throw new ArgumentException("One or more field types are not installed properly: " + field);
                }
                items = items.Where(i => (string)i.Element(field) == value);
            }
            return new SPListItemCollection(items.Select(i => new SPListItem(i)).ToList());
        }
    }

    public class SPQuery
    {
        public string Query { get; set; } = "";
    }

    public class SPListItemCollection
    {
        private readonly List<SPListItem> items;

        internal SPListItemCollection(List<SPListItem> items)
        {
            this.items = items;
        }

        public SPListItem this[int index] => items[index];
    }

    public class SPListItem
    {
        private readonly XElement item;

        internal SPListItem(XElement item)
        {
            this.item = item;
        }

        public object this[string field]
        {
            get
            {
                XElement value = item.Element(field) ?? throw new ArgumentException("Field '" + field + "' does not exist.");
                // Always a string here, while SharePoint returns each field's own type, such as a
                // double for a Number field.
                return value.Value;
            }
        }
    }
}
