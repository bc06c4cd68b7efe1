// Stand-in for SharePoint 2010's user profiles (Microsoft.Office.Server.UserProfiles): a user of the data file
// has a profile when it has a display name.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserProfileManager
    {
        readonly SPSite site;
        public UserProfileManager(SPServiceContext context) { site = context.Site; }

        public bool UserExists(string login) { return site.Users.Any(u => u.LoginName == login && u.DisplayName != null); }
        /// <summary>
        /// Builds a profile for any listed user, even one UserExists rejects, unlike SharePoint,
        /// which throws UserNotFoundException for a user without a profile.
        /// </summary>
        public UserProfile GetUserProfile(string login) { return new UserProfile(site.User(login)); }
    }

    public class UserProfile
    {
        readonly SPUser user;
        readonly Dictionary<string, UserProfileValueCollection> properties;

        internal UserProfile(SPUser user)
        {
            this.user = user;
            properties = new Dictionary<string, UserProfileValueCollection>(StringComparer.OrdinalIgnoreCase)
            {
                { "PictureURL", new UserProfileValueCollection { Value = user.Picture } }
            };
        }

        public UserProfileValueCollection this[string property] { get { return properties[property]; } }
        public string DisplayName { get { return user.DisplayName; } }
        public Uri PersonalUrl { get { return new Uri(user.PersonalUrl); } }
    }

    public class UserProfileValueCollection
    {
        public object Value { get; internal set; }
    }
}
