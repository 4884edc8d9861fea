/*
 * Wraps the ASP.NET Active Directory membership provider so that each user it returns is rebuilt
 * as a SitecoreADMembershipUser. The find and list overrides log, call the base provider and
 * convert each user through GetFormattedUsers. GetUser does the same for one user and passes
 * DateTime.MinValue for last login and last activity. ValidateUser adds an approval check after
 * the base password check. CreateUser supplies placeholder question and answer values when needed,
 * and UpdateUser fills a blank comment before writing.
 */
using System;
using System.Web.Security;

namespace LightLDAP
{
  public class SitecoreADMembershipProvider : ActiveDirectoryMembershipProvider
  {
    /// <summary>
    /// Kept here rather than in the base class; the getter and setter only read and write this
    /// field.
    /// </summary>
    private string applicationName;

    public override string ApplicationName
    {
      get
      {
        return applicationName;
      }
      set
      {
        applicationName = value;
      }
    }

    /// <summary>
    /// Copies each user field by field into a new collection, setting the last login and last
    /// activity dates to DateTime.MinValue instead of the source values.
    /// </summary>
    private MembershipUserCollection GetFormattedUsers(MembershipUserCollection users)
    {
      MembershipUserCollection formattedUsers = new MembershipUserCollection();

      foreach (MembershipUser user in users)
      {
        formattedUsers.Add(new SitecoreADMembershipUser(user.ProviderName, user.UserName, user.ProviderUserKey, user.Email, user.PasswordQuestion,
          user.Comment, user.IsApproved, user.IsLockedOut, user.CreationDate, DateTime.MinValue, DateTime.MinValue, user.LastPasswordChangedDate, user.LastLockoutDate));
      }

      return formattedUsers;
    }

    #region overrides

    public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
      ConditionLog.Debug("SitecoreADMembershipProvider.FindUsersByEmail - emailToMatch: {0}; pageIndex: {1}; pageSize: {2}", emailToMatch, pageIndex, pageSize);
      // totalRecords comes straight from the base search; only the returned page is converted.
      MembershipUserCollection users = base.FindUsersByEmail(emailToMatch, pageIndex, pageSize, out totalRecords);
      ConditionLog.Debug("SitecoreADMembershipProvider.FindUsersByEmail - the number of users returned: {0}", users.Count);

      return GetFormattedUsers(users);
    }

    public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
      ConditionLog.Debug("SitecoreADMembershipProvider.FindUsersByName - usernameToMatch: {0}; pageIndex: {1}; pageSize: {2}", usernameToMatch, pageIndex, pageSize);
      MembershipUserCollection users = base.FindUsersByName(usernameToMatch, pageIndex, pageSize, out totalRecords);
      ConditionLog.Debug("SitecoreADMembershipProvider.FindUsersByName - the number of users returned: {0}", users.Count);

      return GetFormattedUsers(users);
    }

    public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
    {
      ConditionLog.Debug("SitecoreADMembershipProvider.GetAllUsers - pageIndex: {0}; pageSize: {1}", pageIndex, pageSize);
      MembershipUserCollection users = base.GetAllUsers(pageIndex, pageSize, out totalRecords);
      ConditionLog.Debug("SitecoreADMembershipProvider.GetAllUsers - the number of users returned: {0}", users.Count);

      return GetFormattedUsers(users);
    }

    public override MembershipUser GetUser(string username, bool userIsOnline)
    {
      ConditionLog.Debug("SitecoreADMembershipProvider.GetUser - username: {0}; userIsOnline: {1}", username, userIsOnline);

      MembershipUser user = base.GetUser(username, userIsOnline);
      // A null result means the user wasn't found and is passed through unchanged.
      if (user != null)
      {
        ConditionLog.Debug("SitecoreADMembershipProvider.GetUser - user was found: {0}", user.UserName);
        return new SitecoreADMembershipUser(user.ProviderName, user.UserName, user.ProviderUserKey, user.Email, user.PasswordQuestion,
          user.Comment, user.IsApproved, user.IsLockedOut, user.CreationDate, DateTime.MinValue, DateTime.MinValue, user.LastPasswordChangedDate, user.LastLockoutDate);
      }
      else
      {
        ConditionLog.Debug("SitecoreADMembershipProvider.GetUser - user wasn't found, returning null");
        return user;
      }
    }

    public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
    {
      ConditionLog.Debug("SitecoreADMembershipProvider.GetUser - providerUserKey: {0}; userIsOnline: {1}", providerUserKey, userIsOnline);

      MembershipUser user = base.GetUser(providerUserKey, userIsOnline);
      if (user != null)
      {
        ConditionLog.Debug("SitecoreADMembershipProvider.GetUser - user was found: {0}", user.UserName);
        return new SitecoreADMembershipUser(user.ProviderName, user.UserName, user.ProviderUserKey, user.Email, user.PasswordQuestion,
          user.Comment, user.IsApproved, user.IsLockedOut, user.CreationDate, DateTime.MinValue, DateTime.MinValue, user.LastPasswordChangedDate, user.LastLockoutDate);
      }
      else
      {
        ConditionLog.Debug("SitecoreADMembershipProvider.GetUser - user wasn't found, returning null");
        return user;
      }
    }

    public override bool ValidateUser(string username, string password)
    {
      // The password check runs first, so a failed check returns false without looking the user
      // up.
      bool baseResult = base.ValidateUser(username, password);
      if (!baseResult)
      {
        return baseResult;
      }

      // Calls this class's GetUser override. A valid password on an unapproved account still gives
      // false. A user who isn't found after a good password gives true.
      MembershipUser user = GetUser(username, false);
      if(user != null && !user.IsApproved)
      {
        return user.IsApproved;
      }
      else
      {
        return baseResult;
      }
    }

    public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion,
      string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
    {
      ConditionLog.Debug("SitecoreADMembershipProvider.CreateUser - username: {0}", username);

      // When the provider requires a question and answer and the caller passed neither, fixed
      // placeholder values fill them, so creation doesn't fail for lack of them; a caller's own
      // question and answer are kept.
      if (RequiresQuestionAndAnswer && string.IsNullOrEmpty(passwordQuestion) && string.IsNullOrEmpty(passwordAnswer))
      {
        passwordQuestion = "undefined";
        passwordAnswer = "undefined";
      }

      MembershipUser user = base.CreateUser(username, password, email, passwordQuestion, passwordAnswer, isApproved, providerUserKey, out status);
      if (user != null)
      {
        ConditionLog.Debug("SitecoreADMembershipProvider.CreateUser - the user was created: {0}", user.UserName);
        // Here the copy is made from the created user through the single-argument constructor, not
        // field by field as in the other overrides.
        return new SitecoreADMembershipUser(user);
      }
      else
      {
        ConditionLog.Debug("SitecoreADMembershipProvider.CreateUser - the user wasn't created");
        return user;
      }
    }

    public override void UpdateUser(MembershipUser user)
    {
      ConditionLog.Debug("SitecoreADMembershipProvider.UpdateUser - user: {0}", user.UserName);

      // Only SitecoreADMembershipUser instances are written; any other MembershipUser passes
      // through without an update.
      SitecoreADMembershipUser sUser = user as SitecoreADMembershipUser;
      if(sUser != null)
      {
        if(string.IsNullOrEmpty(sUser.Comment))
        {
          ConditionLog.Debug("SitecoreADMembershipProvider.UpdateUser - replacing the blank comment with the default one: {0}", Constants.DEFAULT_COMMENT);
          sUser.Comment = Constants.DEFAULT_COMMENT;
        }

        // A new object with the same values, including the stored last login and activity dates,
        // is built and handed to the base update.
        sUser = new SitecoreADMembershipUser(sUser.ProviderName, sUser.UserName, sUser.ProviderUserKey, sUser.Email, sUser.PasswordQuestion,
          sUser.Comment, sUser.IsApproved, sUser.IsLockedOut, sUser.CreationDate, sUser.LastLoginDate, sUser.LastActivityDate, sUser.LastPasswordChangedDate, sUser.LastLockoutDate);

        base.UpdateUser(sUser);
        ConditionLog.Debug("SitecoreADMembershipProvider.UpdateUser - the user {0} was updated", sUser.UserName);
      }
    }

    #endregion
  }
}
