// Stand-in for SharePoint 2010's server object model (Microsoft.SharePoint.dll): the members that DiscussionRoll
// calls, over a site collection read from the stand-in site's App_Data/content.xml; changes live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { Announcements = 104, DiscussionBoard = 108 }

    [Flags]
    public enum SPBasePermissions : long { EditListItems = 0x4, DeleteListItems = 0x8, ViewPages = 0x20000 }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    // The stand-in's content database and signed-in user (the data file's currentUser until set otherwise),
    // and how many subwebs GetSubwebsForCurrentUser has opened that nobody has disposed yet.
    public static class SPStandIn
    {
        static readonly string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "content.xml");
        public static string CurrentLogin;
        public static int OpenWebs;
        static SPSite site;

        public static SPSite Site
        {
            get
            {
                if (site == null)
                    Reset();
                return site;
            }
        }

        // Reads the data file anew, dropping the changes made since.
        public static void Reset()
        {
            XElement data = XElement.Load(dataFile);
            CurrentLogin = (string)data.Attribute("currentUser");
            OpenWebs = 0;
            site = new SPSite(data);
        }
    }

    public class SPContext
    {
        public static SPContext Current { get { return new SPContext(); } }
        public SPSite Site { get { return SPStandIn.Site; } }
        public SPWeb Web { get { return Site.RootWeb; } }
    }

    public class SPSite
    {
        internal readonly List<SPUser> Users;
        public SPWeb RootWeb { get; private set; }

        internal SPSite(XElement data)
        {
            Users = data.Elements("user").Select(u => new SPUser(u)).ToList();
            RootWeb = new SPWeb(this, data.Element("web"));
        }

        /// <summary>
        /// Returns the shared root web itself, unlike SharePoint, which returns a new SPWeb each
        /// call. Disposing it here only lowers SPStandIn.OpenWebs.
        /// </summary>
        public SPWeb OpenWeb() { return RootWeb; }
        internal SPUser User(string login) { return Users.First(u => u.LoginName == login); }
    }

    public class SPWeb : IDisposable
    {
        readonly string url;
        readonly Dictionary<string, SPBasePermissions> rights;
        readonly List<SPWeb> subwebs;
        public SPSite Site { get; private set; }
        public List<SPList> Lists { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }

        internal SPWeb(SPSite site, XElement data)
        {
            Site = site;
            url = (string)data.Attribute("url");
            rights = data.Elements("permission").ToDictionary(p => (string)p.Attribute("user"),
                p => (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), (string)p.Attribute("rights")));
            Lists = data.Elements("list").Select(l => new SPList(this, l)).ToList();
            subwebs = data.Elements("web").Select(w => new SPWeb(site, w)).ToList();
        }

        // Absolute, on the host and port that served the request.
        public string Url
        {
            get { return "http://" + (HttpContext.Current == null ? "localhost" : HttpContext.Current.Request.Url.Authority) + url.TrimEnd('/'); }
        }

        public SPUser CurrentUser { get { return Site.User(SPStandIn.CurrentLogin); } }

        public List<SPWeb> GetSubwebsForCurrentUser()
        {
            List<SPWeb> opened = subwebs.Where(w => w.DoesUserHavePermissions(CurrentUser.LoginName, SPBasePermissions.ViewPages)).ToList();
            SPStandIn.OpenWebs += opened.Count;
            return opened;
        }

        /// <summary>
        /// Only lowers the OpenWebs counter, which the tests read, and releases nothing.
        /// </summary>
        public void Dispose() { SPStandIn.OpenWebs--; }

        public bool DoesUserHavePermissions(string login, SPBasePermissions permissions)
        {
            SPBasePermissions granted;
            return rights.TryGetValue(login, out granted) && (granted & permissions) == permissions;
        }

        // The list at that server-relative URL, in this web or below it.
        public SPList GetList(string serverRelativeUrl)
        {
            // An unknown URL gives null here, unlike SharePoint's GetList, which throws
            // FileNotFoundException.
            return Lists.FirstOrDefault(l => l.Url == serverRelativeUrl) ?? subwebs.Select(w => w.GetList(serverRelativeUrl)).FirstOrDefault(l => l != null);
        }
    }

    public class SPList
    {
        internal readonly List<SPListItem> Items = new List<SPListItem>();
        internal readonly SPWeb ParentWeb;
        internal readonly string Url;
        internal int LastId;
        public string Title { get; private set; }
        public SPListTemplateType BaseTemplate { get; private set; }

        internal SPList(SPWeb web, XElement data)
        {
            ParentWeb = web;
            Url = (string)data.Attribute("url");
            Title = (string)data.Attribute("title");
            BaseTemplate = (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), (string)data.Attribute("template"));
            foreach (XElement topicData in data.Elements("topic"))
            {
                SPListItem topic = new SPListItem(this, null, topicData);
                Items.Add(topic);
                Items.AddRange(topicData.Elements("reply").Select(r => new SPListItem(this, topic, r)));
            }
            LastId = Items.Select(i => i.ID).DefaultIfEmpty().Max();
        }

        public SPListItem GetItemById(int id) { return Items.First(i => i.ID == id); }

        // The items of the query's folder (the topics when none), in the order of its CAML OrderBy, at most RowLimit.
        public SPListItemCollection GetItems(SPQuery query)
        {
            IEnumerable<SPListItem> items = Items.Where(i => i.Topic == (query.Folder == null ? null : query.Folder.Item));
            // Only the first FieldRef is read, as the sort key. Any Where clause is ignored,
            // unlike SharePoint, which filters items by it.
            XElement order = XElement.Parse("<Query>" + query.Query + "</Query>").Descendants("FieldRef").FirstOrDefault();
            if (order != null)
            {
                Func<SPListItem, object> key = i => i[(string)order.Attribute("Name")];
                items = (string)order.Attribute("Ascending") == "False" ? items.OrderByDescending(key) : items.OrderBy(key);
            }
            return new SPListItemCollection(query.RowLimit == 0 ? items : items.Take((int)query.RowLimit));
        }
    }

    public class SPListItemCollection : List<SPListItem>
    {
        internal SPListItemCollection(IEnumerable<SPListItem> items) : base(items) { }
    }

    public class SPQuery
    {
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public SPFolder Folder { get; set; }
    }

    // A topic's folder, which holds its replies.
    public class SPFolder
    {
        internal readonly SPListItem Item;
        internal SPFolder(SPListItem topic) { Item = topic; }
        public string Name { get { return (string)Item["Title"]; } }
    }

    public class SPListItem
    {
        readonly Dictionary<string, object> fields = new Dictionary<string, object>();
        readonly SPList list;
        internal readonly SPListItem Topic;
        public int ID { get; private set; }

        // A topic (topic null) or a reply, from the data file, or a new reply when data is null.
        internal SPListItem(SPList list, SPListItem topic, XElement data)
        {
            this.list = list;
            Topic = topic;
            SPUser author = data == null ? list.ParentWeb.CurrentUser : list.ParentWeb.Site.User((string)data.Attribute("author"));
            this["Author"] = this["Editor"] = this["MyEditor"] = author.ID + ";#" + author.LoginName;
            this["Title"] = this["DiscussionTitle"] = topic == null ? (string)data.Attribute("title") : topic["Title"];
            if (data == null)
                return;
            ID = (int)data.Attribute("id");
            this["Modified"] = this["DiscussionLastUpdated"] = (DateTime)data.Attribute("modified");
            if (data.Element("body") != null)
                this["Body"] = this["TrimmedBody"] = string.Concat(data.Element("body").Nodes());
            if (topic != null && (DateTime)topic["DiscussionLastUpdated"] < (DateTime)this["Modified"])
                topic["DiscussionLastUpdated"] = this["Modified"];
        }

        public object this[string field]
        {
            get
            {
                object value;
                switch (field)
                {
                    case "ID": return ID;
                    case "ItemChildCount": return list.Items.Count(i => i.Topic == this);
                    case "FileDirRef": return Topic == null ? list.Url : list.Url + "/" + Topic.Folder.Name;
                    case "ContentTypeId": return Topic == null ? "0x012002" : "0x0107";
                    case "Body":
                    case "TrimmedBody":
                        // rich text comes back wrapped, as SharePoint returns it
                        return fields.TryGetValue(field, out value) ? "<div class=\"ExternalClass" + Guid.NewGuid().ToString("N").ToUpper() + "\">" + value + "</div>" : null;
                }
                // An unknown field gives null here, unlike SharePoint, which throws
                // ArgumentException.
                return fields.TryGetValue(field, out value) ? value : null;
            }
            set { fields[field] = value; }
        }

        public SPFolder Folder { get { return new SPFolder(this); } }

        internal SPListItem NewReply() { return new SPListItem(list, this, null); }

        public void Update()
        {
            this["Modified"] = DateTime.Now;
            if (!list.Items.Contains(this))
            {
                ID = ++list.LastId;
                list.Items.Add(this);
            }
            if (Topic != null)
                Topic["DiscussionLastUpdated"] = this["Modified"];
        }

        public void Delete()
        {
            if (!list.ParentWeb.DoesUserHavePermissions(SPStandIn.CurrentLogin, SPBasePermissions.DeleteListItems))
                throw new SPException("Access denied.");
            list.Items.RemoveAll(i => i == this || i.Topic == this);
        }
    }

    public class SPUser
    {
        internal readonly int ID;
        internal readonly string DisplayName, Picture, PersonalUrl;
        public string LoginName { get; private set; }

        internal SPUser(XElement data)
        {
            ID = (int)data.Attribute("id");
            LoginName = (string)data.Attribute("login");
            DisplayName = (string)data.Attribute("name");
            Picture = (string)data.Attribute("picture");
            PersonalUrl = (string)data.Attribute("personal");
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();
        /// <summary>
        /// Runs the delegate with the current user's rights, unlike SharePoint, which runs it as
        /// the application pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated code) { code(); }
    }

    public class SPServiceContext
    {
        internal SPSite Site;
        public static SPServiceContext GetContext(SPSite site) { return new SPServiceContext { Site = site }; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        // The reply is added to the topic's folder when it is updated.
        public static SPListItem CreateNewDiscussionReply(SPListItem topic) { return topic.NewReply(); }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    // Stand-in for SharePoint's script loader: this site has no SharePoint scripts, so it renders nothing.
    public class ScriptLink : System.Web.UI.Control
    {
    }
}
