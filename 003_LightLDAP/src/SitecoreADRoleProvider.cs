using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Text;
using System.Web.Configuration;
using System.Web.Security;
using System.Configuration.Provider;
using System.Reflection;
using System.IO;
using System.Collections.Specialized;

namespace LightLDAP
{
  /// <summary>
  /// Role provider that maps ASP.NET roles onto Active Directory groups below the entry built from
  /// the configured connection string, matching role names against sAMAccountName.
  /// </summary>
  public class SitecoreADRoleProvider : RoleProvider
  {
    #region Initialize

    /// <summary>
    /// Initializes the specified provider.
    /// </summary>
    /// <param name="name">The name of the role provider object.</param>
    /// <param name="config">A collection of the role provider configuration values.</param>
    public override void Initialize(string name, NameValueCollection config)
    {
      if (config == null)
      {
        throw new ArgumentNullException("config");
      }

      if (string.IsNullOrEmpty(name))
      {
        // A blank provider name falls back to "ad" before the base class sees it, so the base
        // never receives an empty name.
        name = "ad";
        ConditionLog.Debug("SitecoreADRoleProvider.Initialize - Name has been changed: {0}", name);
      }

      // Base initialization runs before the connection string checks, so a missing connection
      // string still fails after the name has been set.
      base.Initialize(name, config);

      string connectionStringName = config["connectionStringName"];

      if (string.IsNullOrEmpty(connectionStringName))
      {
        throw new ProviderException("Missing or empty connection string");
      }
      else
      if (WebConfigurationManager.ConnectionStrings[connectionStringName] == null)
      {
        throw new ProviderException("Missing connection string");
      }

      string connectionString = WebConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;

      if (string.IsNullOrEmpty(connectionString))
      {
        throw new ProviderException("Empty connection string");
      }

      // Username and password may be absent from config; they are then passed to DirectoryEntry as
      // null.
      string username = config["username"];
      string password = config["password"];

      // Every search and change in this provider is made under this root entry and the credentials
      // bound to it.
      root = new DirectoryEntry(connectionString, username, password);
    }

    private DirectoryEntry root;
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
    /// Builds one AND filter for the category: a single name gives
    /// (&amp;(objectCategory=group)(sAMAccountName=a)), two or more are wrapped in an OR, as in
    /// (&amp;(objectCategory=group)(|(sAMAccountName=a)(sAMAccountName=b))).
    /// </summary>
    private string GetEntityListFilter(string category, string[] entityNames, string filterParameter)
    {
      StringBuilder builder = new StringBuilder();

      int count = 0;

      // With no names the builder stays empty and the filter reduces to the category test alone,
      // which matches every entry of that category.
      foreach (string entityName in entityNames)
      {
        builder.AppendFormat("({0}={1})", filterParameter, EscapeFilterValue(entityName));
        count++;
      }

      if (count > 1)
      {
        return string.Format("(&(objectCategory={0})(|{1}))", category, builder.ToString());
      }
      else
      {
        return string.Format("(&(objectCategory={0}){1})", category, builder.ToString());
      }
    }

    /// <summary>
    /// Escapes the special characters of a value used in an LDAP search filter
    /// </summary>
    /// <param name="value">The value to escape.</param>
    /// <returns>The escaped value</returns>
    private static string EscapeFilterValue(string value)
    {
      // Null and empty values come back unchanged.
      if (string.IsNullOrEmpty(value))
      {
        return value;
      }

      // Replaces each filter special character with a backslash and its two-digit hex code, so
      // "a*b" becomes "a\2ab" and matches only the literal star.
      StringBuilder builder = new StringBuilder(value.Length);

      foreach (char c in value)
      {
        switch (c)
        {
          // The backslash itself must be escaped too, or an escape sequence already in the input
          // would be read as one.
          case '\\':
            builder.Append("\\5c");
            break;
          case '*':
            builder.Append("\\2a");
            break;
          case '(':
            builder.Append("\\28");
            break;
          case ')':
            builder.Append("\\29");
            break;
          case '\0':
            builder.Append("\\00");
            break;
          default:
            builder.Append(c);
            break;
        }
      }

      return builder.ToString();
    }

    #endregion

    #region FindUsersInRole

    /// <summary>
    /// Gets an array of username that are a member of fit to the specified match rule and is in the specified role.
    /// </summary>
    /// <param name="roleName">The role to search in.</param>
    /// <param name="usernameToMatch">The username to search for.</param>
    /// <returns>
    /// A string array containing the names of all the users where the user name matches username and that are members of the role given by roleName.
    /// </returns>
    public override string[] FindUsersInRole(string roleName, string usernameToMatch)
    {
      string[] result = new string[0];
      using (MembershipResolver resolver = new MembershipResolver(root))
      {
        // The lookup and the result list are completed inside the using block, before the resolver
        // is disposed.
        result = resolver.GetRoleMembers(roleName, usernameToMatch).ToArray();
      }
      return result;
    }
    #endregion

    #region GetAllRoles

    /// <summary>
    /// Gets the all roles.
    /// </summary>
    /// <returns>Array of the group names</returns>
    public override string[] GetAllRoles()
    {
      // Finds every group under the root, page by page, so the server's size limit doesn't cut
      // the list short.
      using DirectorySearcher searcher = new DirectorySearcher(root, "(objectCategory=group)");
      searcher.PageSize = 1000;

      using SearchResultCollection resultCollection = searcher.FindAll();

      ConditionLog.Debug("SitecoreADRoleProvider.GetAllRoles - number of roles found: {0}", resultCollection.Count);

      string[] result = new string[resultCollection.Count];

      for (int i = 0; i < result.Length; i++)
      {
        // Each group is expected to carry a sAMAccountName; indexing [0] throws if one has none.
        result[i] = (string) resultCollection[i].Properties[Constants.ENTITY_NAME][0];
        ConditionLog.Debug("SitecoreADRoleProvider.GetAllRoles - role {0} found", result[i]);
      }

      return result;
    }

    #endregion

    #region GetUserMembership

    /// <summary>
    /// Gets the roles for user.
    /// </summary>
    /// <param name="username">The username.</param>
    /// <returns>
    /// Returns the roles for user, including nested membership
    /// </returns>
    public override string[] GetRolesForUser(string username)
    {
      string[] result = null;

      using (MembershipResolver resolver = new MembershipResolver(root))
      {
        // The primary group is resolved first and passed along, so it is counted together with the
        // ordinary memberships.
        string groupName = resolver.GetUserPrimaryGroup(username);
        result = resolver.GetUserMembership(username, groupName).ToArray();
      }
      return result;
    }
    #endregion

    #region GetUsersInRole

    /// <summary>
    /// Gets the users in role, including nested membership.
    /// </summary>
    /// <param name="roleName">Name of the role.</param>
    /// <returns>The list of users in role</returns>
    public override string[] GetUsersInRole(string roleName)
    {
      string[] result = new string[0];

      using (MembershipResolver resolver = new MembershipResolver(root))
      {
        result = resolver.GetRoleMembers(roleName).ToArray();
      }

      return result;
    }

    #endregion

    #region IsUserInRole

    /// <summary>
    /// Determines whether the user in with the specific group name
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="roleName">Name of the group</param>
    /// <returns><c>true</c> if the user is a member of the group, <c>false</c> otherwise</returns>
    public override bool IsUserInRole(string username, string roleName) 
    {
      bool result = false;

      using (MembershipResolver resolver = new MembershipResolver(root))
      {
        result = resolver.IsUserInRole(username, roleName);
      }

      return result;     
    }

    #endregion

    #region RoleExists

    /// <summary>
    /// Determines whether the role exist
    /// </summary>
    /// <param name="roleName">Name of the role</param>
    /// <returns><c>true</c> if the Active Directory group with the name <paramref name="roleName"/> exists, <c>false</c> otherwise</returns>
    public override bool RoleExists(string roleName)
    {
      // The role name is escaped before it goes into the filter, so a name holding *, ( or ) is
      // matched literally.
      DirectorySearcher searcher = new DirectorySearcher(root, string.Format("(&(objectCategory=group)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(roleName)));

      SearchResult result = searcher.FindOne();

      if (result != null)
      {
        ConditionLog.Debug("SitecoreADRoleProvider.RoleExists - the role {0} exists", roleName);
        return true;
      }
      else
      {
        ConditionLog.Debug("SitecoreADRoleProvider.RoleExists - the role {0} doesn't exist", roleName);
        return false;
      }
    }
    #endregion

    #region CreateRole

    /// <summary>
    /// Creates the role.
    /// </summary>
    /// <param name="roleName">The role name to create.</param>
    public override void CreateRole(string roleName)
    {
      Sitecore.Diagnostics.Assert.IsNotNullOrEmpty(roleName, "Can't create a role with the blank name");

      try
      {
        ConditionLog.Debug("SitecoreADRoleProvider.CreateRole - trying to create a role {0}", roleName);

        // The new group is created under the root with cn set to the role name, and sAMAccountName
        // is then set to the same value.
        DirectoryEntry entry = (DirectoryEntry) root.Invoke("Create", "group", string.Format("{0}={1}", Constants.CN, roleName));
        entry.InvokeSet(Constants.ENTITY_NAME, roleName);
        // The group entry is committed first so that it exists before the parent commit.
        entry.CommitChanges();
        root.CommitChanges();
        Sitecore.Diagnostics.Log.Info("The role was created", this);
      }
      catch (DirectoryServicesCOMException ex)
      {
        switch ((uint)ex.ErrorCode)
        {
          // This COM code has its own message; every failure is logged and reaches the caller as a
          // ProviderException.
          case 0x80071392: //group already exist
            string message = string.Format("The role with the name {0} already exists", roleName);
            Sitecore.Diagnostics.Log.Error(message, this);
            throw new ProviderException(message, ex);

          default:
            Sitecore.Diagnostics.Log.Error("Unknown COM exception: ", ex, this);
            throw new ProviderException(string.Format("The role with the name {0} can't be created", roleName), ex);
        }
      }
      catch (Exception ex)
      {
        Sitecore.Diagnostics.Log.Fatal("Error during the role creation", ex, this);
        throw new ProviderException(string.Format("The role with the name {0} can't be created", roleName), ex);
      }
    }
    #endregion

    #region DeleteRole

    /// <summary>
    /// Deletes a role from the data source.
    /// </summary>
    /// <param name="roleName">The role to delete.</param>
    /// <param name="throwOnPopulatedRole">If true, throw an exception if <paramref name="roleName" /> has one or more members and do not delete <paramref name="roleName" />.</param>
    /// <returns>
    /// true if the role was successfully deleted; otherwise, false.
    /// </returns>
    public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
    {
      // The membership check happens only when the caller asks for it; otherwise a populated group
      // is deleted as well.
      if (throwOnPopulatedRole == true && GetUsersInRole(roleName).Length > 0)
      {
        throw new ProviderException("Can't delete the role. The role contains members");
      }

      bool result = false;

      try
      {
        // The group is located by sAMAccountName, but the delete call needs its name relative to the
        // root (the group may sit in a container below it), which is read from the search result.
        DirectorySearcher searcher = new DirectorySearcher(root, string.Format("(&(objectCategory=group)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(roleName)));
        SearchResult role = searcher.FindOne();

        if(role != null)
        {
          ConditionLog.Debug("SitecoreADRoleProvider.DeleteRole - trying to delete a role {0}", roleName);
          string groupDN = DNParser.Parse(role.Path).DN;
          root.Invoke("Delete", "group", groupDN.Substring(0, groupDN.Length - DNParser.Parse(root.Path).DN.Length - 1));
          root.CommitChanges();
          result = true;
          Sitecore.Diagnostics.Log.Info("The role was deleted", this);
        }
        else
        {
          ConditionLog.Debug("SitecoreADRoleProvider.DeleteRole - the role {0} was not found, nothing to delete", roleName);                  
        }
      }
      catch (Exception ex)
      {
        // Any failure is logged and reported as false rather than thrown.
        Sitecore.Diagnostics.Log.Fatal("Error deleting the role.", ex, this);        
      }
      return result;
    }

    #endregion

    #region Role Membership

    /// <summary>
    /// Removes the users from roles.
    /// </summary>
    /// <param name="usernames">An array of user names to be removed from the specified roles.</param>
    /// <param name="roleNames">An array of role names to remove the specified user names from.</param>
    public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
    {
      // Works on copies, so the caller's arrays are never changed while non-existent roles and
      // non-members are filtered out.
      List<string> existingRoles = new List<string>(roleNames);

      foreach (string role in roleNames)
      {
        // A blank role name throws before any directory change is made.
        if (string.IsNullOrEmpty(role))
        {
          throw new ProviderException("The role name can't be blank");
        }

        if (!RoleExists(role))
        {
          existingRoles.Remove(role);
          ConditionLog.Debug("SitecoreADRoleProvider.RemoveUsersFromRoles - removing non-existent role {0} from available list", role);                  
        }
      }

      // Stores names with the domain part removed; the checks and Remove calls below use the same
      // trimmed names.
      List<string> existingUsers = new List<string>(DNParser.TrimDomain(usernames));

      foreach (string user in DNParser.TrimDomain(usernames))
      {
        if (string.IsNullOrEmpty(user))
        {
          throw new ProviderException("The username can't be blank");
        }

        // A user is dropped only when it is in none of the roles; a role it isn't in is passed over
        // for that user alone, as the directory refuses that remove below.
        if (!existingRoles.Exists(role => IsUserInRole(user, role)))
        {
          existingUsers.Remove(user);
          ConditionLog.Debug("SitecoreADRoleProvider.RemoveUsersFromRoles - removing the user {0} not in any of the roles already", user);            
        }
      }

      if (existingRoles.Count > 0 && existingUsers.Count > 0)        
      {
        using DirectorySearcher searcher = new DirectorySearcher(root, GetEntityListFilter("group", existingRoles.ToArray(), Constants.ENTITY_NAME));
        using SearchResultCollection roleCollection = searcher.FindAll();
        ConditionLog.Debug("SitecoreADRoleProvider.RemoveUsersFromRoles - the number of roles to remove the users from: {0}", roleCollection.Count);

        foreach (SearchResult entry in roleCollection)
        {
          using DirectoryEntry roleEntry = entry.GetDirectoryEntry();

          // The same user search runs again for each group found.
          using DirectorySearcher usersSearcher = new DirectorySearcher(root, GetEntityListFilter("user", existingUsers.ToArray(), Constants.ENTITY_NAME));
          using SearchResultCollection usersCollection = usersSearcher.FindAll();
          ConditionLog.Debug("SitecoreADRoleProvider.RemoveUsersFromRoles - the number of user found in role {0}: {1}", roleEntry.Name, usersCollection.Count);

          foreach (SearchResult userEntry in usersCollection)
          {
            ConditionLog.Debug("SitecoreADRoleProvider.RemoveUsersFromRoles - trying to delete a user from a role {0}", roleEntry.Name);                  
            try
            {
              // Remove and Add take the ADsPath of the member, not its account name.
              roleEntry.Invoke("Remove", new object[] { userEntry.Path });
              roleEntry.CommitChanges();
            }
            catch (TargetInvocationException ex)
            {
              DirectoryServicesCOMException comException = ex.InnerException as DirectoryServicesCOMException;

              if (comException != null)
              {
                switch ((uint)comException.ErrorCode)
                {
                  // This COM code is logged with its own message; every other failure is logged
                  // and the loop moves on to the next user.
                  case 0x80072035:
                    Sitecore.Diagnostics.Log.Error(string.Format("The group {0} can't be removed from the user's membership", roleEntry.Username), comException, this);
                    break;

                  default:
                    Sitecore.Diagnostics.Log.Error("Unknown COM exception", comException, this);
                    break;
                }
              }
              else
              {
                Sitecore.Diagnostics.Log.Error("Unknown error", ex, this);
              }
            }
            catch (Exception ex)
            {
              Sitecore.Diagnostics.Log.Fatal(string.Format("Error during removing a role {0} from the user's membership", roleEntry.Username), ex, this);
            }
          }
        }
      }
    }

    /// <summary>
    /// Adds the users to roles.
    /// </summary>
    /// <param name="usernames">An array of user names to be associated with the specified roles.</param>
    /// <param name="roleNames">An array of role names to be associated with the specified user names.</param>
    public override void AddUsersToRoles(string[] usernames, string[] roleNames)
    {
      List<string> existingRoles = new List<string>(roleNames);

      foreach (string role in roleNames)
      {
        if (string.IsNullOrEmpty(role))
        {
          throw new ProviderException("The role name can't be blank");
        }

        if (!RoleExists(role))
        {
          existingRoles.Remove(role);
          ConditionLog.Debug("SitecoreADRoleProvider.AddUserToRoles - removing non-existent role {0} from the available list", role);
        }
      }

      foreach (string user in usernames)
      {
        if (string.IsNullOrEmpty(user))
        {
          throw new ProviderException("The username can't be blank");            
        }
      }

      // Every requested role is checked here, including roles already dropped as non-existent.
      foreach (string role in roleNames)
      {
        if (Array.TrueForAll(usernames, name => IsUserInRole(name, role)))
        {
          // A role is skipped only when every user already belongs to it.
          existingRoles.Remove(role);
        }
      }
        

      if (existingRoles.Count > 0)
      { 
        using DirectorySearcher searcher = new DirectorySearcher(root, GetEntityListFilter("group", existingRoles.ToArray(), Constants.ENTITY_NAME));
        using SearchResultCollection roleCollection = searcher.FindAll();
        ConditionLog.Debug("SitecoreADRoleProvider.AddUsersToRoles - the number of roles to add the users to: {0}", roleCollection.Count);

        foreach (SearchResult entry in roleCollection)
        {
          using DirectoryEntry roleEntry = entry.GetDirectoryEntry();

          // Domain prefixes are trimmed so the names can be matched against sAMAccountName.
          using DirectorySearcher userSearcher = new DirectorySearcher(root, GetEntityListFilter("user", DNParser.TrimDomain(usernames), Constants.ENTITY_NAME));
          using SearchResultCollection userCollection = userSearcher.FindAll();
          ConditionLog.Debug("SitecoreADRoleProvider.AddUsersToRoles - the number of users to add to the roles: {0}", userCollection.Count);
          
          foreach (SearchResult userEntry in userCollection)
          {
            ConditionLog.Debug("SitecoreADRoleProvider.AddUsersToRoles - trying to add the user to the role {0}", roleEntry.Name);
            try
            {
              // Each add is committed on its own, so a failure for one user does not undo earlier
              // adds.
              roleEntry.Invoke("Add", new object[] { userEntry.Path });
              roleEntry.CommitChanges();
            }
            catch (TargetInvocationException ex)
            {
              DirectoryServicesCOMException comException = ex.InnerException as DirectoryServicesCOMException;

              if (comException != null)
              {
                // No COM code is handled separately here; every code falls to the default branch
                // and is only logged.
                switch ((uint)comException.ErrorCode)
                {
                  default:
                    Sitecore.Diagnostics.Log.Error("Unknown COM exception: ", comException, this);
                    break;
                }
              }
              else
              {
                 Sitecore.Diagnostics.Log.Error("Unknown error", ex, this);
              }
            }
            catch (Exception ex)
            {
              Sitecore.Diagnostics.Log.Fatal(string.Format("Error during adding a role {0} to the user's membership", roleEntry.Username), ex, this);
            }
          }
        }
      }
    }

    #endregion
  }
}
