using System;
using System.Web.Security;
using System.DirectoryServices;

namespace LightLDAP
{
  /// <summary>
  /// Extended version of the <see cref="ActiveDirectoryMembershipUser"/>
  /// </summary>
  internal class SitecoreADMembershipUser : ActiveDirectoryMembershipUser
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="SitecoreADMembershipUser"/> class.
    /// </summary>
    public SitecoreADMembershipUser(string providerName, string name, object providerUserKey, string email, string passwordQuestion, string comment, bool isApproved, bool isLockedOut, DateTime creationDate, DateTime lastLoginDate, DateTime lastActivityDate, DateTime lastPasswordChangedDate, DateTime lastLockoutDate)
    : base(providerName, name, providerUserKey, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockoutDate)
    {
    }

    /// <summary>
    /// The login and activity dates are always reported as MinValue, and the setters only store the
    /// value into private fields that the getters never read.
    /// </summary>
    public SitecoreADMembershipUser(MembershipUser user)
      : this(user.ProviderName, user.UserName, user.ProviderUserKey, user.Email,
             user.PasswordQuestion, user.Comment, user.IsApproved, user.IsLockedOut, user.CreationDate,
             DateTime.MinValue, DateTime.MinValue, user.LastPasswordChangedDate, user.LastLockoutDate)
    {
    }

    /// <summary>
    /// Gets or sets the date and time when the user was last authenticated or accessed the application.
    /// </summary>
    public override DateTime LastActivityDate
    {
      get
      {
        return DateTime.MinValue;
      }
      set
      {
        this.lastActivityDate = value;
      }
    }

    /// <summary>
    /// Gets or sets the date and time when the user was last authenticated.
    /// </summary>
    public override DateTime LastLoginDate
    {
      get
      {
        return DateTime.MinValue;
      }
      set
      {
        this.lastLoginDate = value;
      }
    }

    #region private Fields

    private DateTime lastActivityDate;
    private DateTime lastLoginDate;
    #endregion
  }
}
