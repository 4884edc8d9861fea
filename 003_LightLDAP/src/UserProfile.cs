using System.Configuration;

using Sitecore.Diagnostics;
using Sitecore.Security.Accounts;
using System.Web.Security;

namespace LightLDAP
{
    /// <summary>
    /// Profile that reads ProfileItemId and custom properties through the core property store
    /// first, which routes directory-backed properties to the directory provider.
    /// </summary>
    public class UserProfile : Sitecore.Security.UserProfile
    {
        public override string ProfileItemId
        {
            get
            {
                // The membership user is looked up on every read, which may hit the directory.
                var user = System.Web.Security.Membership.GetUser(this.UserName) as MembershipUserWrapper;
                if ((user != null) && (user.InnerUser is SitecoreADMembershipUser))
                {
                    var value = GetPropertyValueCore("ProfileItemId") as string;

                    // A directory user with no stored value, or an empty one, gets the default
                    // profile item instead of base behaviour.
                    if (string.IsNullOrEmpty(value))
                    {
                        return Settings.DefaultProfileItemId;
                    }

                    return value;
                }

                return base.ProfileItemId;
            }
            set
            {
                SetPropertyValueCore("ProfileItemId", value);
            }
        }

        public override string FullName
        {
            get
            {
                return this.GetCustomProperty("DisplayName");
            }
            set
            {
                this.SetCustomProperty("DisplayName", value);
            }
        }

        /// <summary>
        /// Null from the core store, whether the property is missing or its value is null, falls
        /// back to the base custom-property storage. An empty string is returned as-is.
        /// </summary>
        public override string GetCustomProperty(string propertyName)
        {
            // if the value is a core one
            var value = GetPropertyValueCore(propertyName) as string;
            if (value == null)
            {
                Log.Warn(string.Format("The property {0} is not a core property", propertyName), this);
                return base.GetCustomProperty(propertyName);
            }

            return value;
        }

        public override void SetCustomProperty(string propertyName, string value)
        {
            try 
            {
                // checking if the AD profile provider is being used and if the property is not core we have to try to process it as a custom one
                if (this.PropertyValues[propertyName] == null)
                {                
                    SetPropertyValueCore(propertyName, value);
                }
                else
                {
                    // if both values (old and new ones) are empty or NULL don't do anything
                    if (string.IsNullOrEmpty((string)this.PropertyValues[propertyName].PropertyValue) && string.IsNullOrEmpty(value))
                    {
                        this.PropertyValues[propertyName].IsDirty = false;
                    }

                    // just in case the property value has really changed since the LDAP operation is pretty expensive
                    if ((string)this.PropertyValues[propertyName].PropertyValue != value)
                    {
                        SetPropertyValueCore(propertyName, value);
                    }
                }
            }
            catch (SettingsPropertyNotFoundException) 
            {
                //some parts of .NET code ask to set values to properties that haven't been declared in the user profile schema,
                // that's unexpected behavior
                Log.Warn(string.Format("The property {0} is not a core property", propertyName), this);
                base.SetCustomProperty(propertyName, value);
            }
        }
    }
}
