/*
 * Answers role questions against Active Directory by running DirectorySearcher queries under one
 * root entry. It finds which groups a user belongs to, which users a group holds, a user's primary
 * group, and whether a user is in a role. Users and groups go in and come out as sAMAccountName
 * values, while memberOf values arrive as DNs and are mapped back through GetsAMAccountNameByDN.
 * Direct membership means either memberOf or a primaryGroupID equal to the group's
 * primaryGroupToken, because the primary group isn't listed in memberOf. Nested groups are walked
 * recursively with a case-insensitive visited set shared down one call tree, so cycles end.
 */
namespace LightLDAP
{
  using Sitecore.Diagnostics;
  using System;
  using System.Collections.Generic;
  using System.DirectoryServices;
  using System.Linq;
  using System.Text;

  public class MembershipResolver : IDisposable
  {
    /// <summary>
    /// Supplied by the caller; every search in this class runs under this entry.
    /// </summary>
    private DirectoryEntry root;
 
    public MembershipResolver(DirectoryEntry root)
    {
      this.root = root;
    }
    public List<string> GetUserMembership(string username, string primaryGroupName)
    {
      // Returns direct groups plus the primary group only; nested parents need the three-argument
      // overload.
      return GetUserMembership(username, primaryGroupName, false);
    }

    public List<string> GetUserMembership(string username, string primaryGroupName, bool includeIndirectMembership)
    {
      DirectorySearcher searcher
        = new DirectorySearcher(this.root, string.Format("(&(objectCategory=person)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(username)));
      // Only memberOf is loaded. Each of its values is a group DN, which the loop below turns back
      // into an account name.
      searcher.PropertiesToLoad.Add("memberOf");
      SearchResult userEntry = searcher.FindOne();

      List<string> memberships = new List<string>();

      if (userEntry != null)
      {
        ConditionLog.Debug("MembershipResolver.GetUserMembership - the user was found: {0}", username);

        for (int i = 0; i < userEntry.Properties["memberOf"].Count; i++)
        {
          string membership = GetsAMAccountNameByDN((string)userEntry.Properties["memberOf"][i]);
          // A DN that doesn't map to a group account name gives null or empty and is dropped, as
          // is a repeat. IsGroupIn then confirms the name as a group under root with one more
          // search per group.
          if (!string.IsNullOrEmpty(membership) && !memberships.Contains(membership) && this.IsGroupIn(membership, this.root))
          {
            memberships.Add(membership);
          }
        }

        // The primary group is passed in because memberOf doesn't contain it. It is appended last,
        // e.g. "Domain Users", unless it is already listed.
        if (!string.IsNullOrEmpty(primaryGroupName) && !memberships.Contains(primaryGroupName))
        {
          ConditionLog.Debug("MembershipResolver.GetUserMembership - Adding a primary group {0} of the user {1} to the common membership list", primaryGroupName, username);
          memberships.Add(primaryGroupName);
        }

        if (includeIndirectMembership)
        {
          ConditionLog.Debug("MembershipResolver.GetUserMembership - Adding the indirect membership for the user {0}", username);
          // A fresh visited set starts the walk over the direct list, which includes the primary
          // group. Parents found are merged after the direct entries without duplicates.
          AddUnique(memberships, GetUserMembership(memberships, new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
        }

        return memberships;
      }
      else
      {
        // An unknown user gives an empty list, not null.
        return memberships;
      }
    }

    private string GetsAMAccountNameByDN(string dn)
    {
      // The DN is escaped like any filter value, so parentheses or escaped commas in it match
      // literally.
      DirectorySearcher searcher
        = new DirectorySearcher(this.root, string.Format("(&(objectCategory=group)({0}={1}))", Constants.DN, EscapeFilterValue(dn)));
      searcher.PropertiesToLoad.Add(Constants.ENTITY_NAME);
      SearchResult roleEntry = searcher.FindOne();
      if (roleEntry != null)
      {
        // Returns the first sAMAccountName value; a DN that matches no group returns null, which
        // callers treat as not a group.
        return (string)roleEntry.Properties[Constants.ENTITY_NAME][0];
      }

      return null;
    }

    private bool IsGroupIn(string name, DirectoryEntry root)
    {
      return this.IsEntityIn(name, "group", root);
    }

    private bool IsUserIn(string name, DirectoryEntry root)
    {
      return this.IsEntityIn(name, "person", root);
    }

    private bool IsEntityIn(string name, string type, DirectoryEntry root)
    {
      DirectorySearcher searcher
         = new DirectorySearcher(root, string.Format("(&(objectCategory={0})({1}={2}))", type, Constants.ENTITY_NAME, EscapeFilterValue(name)));
      SearchResult entity = searcher.FindOne();
      // True when at least one object of the given category carries that account name.
      return !(entity == null);
    }

    /// <summary>
    /// Recurses on each group's parent groups. Each group is looked at once (visited), so a cycle
    /// of groups that contain each other ends.
    /// </summary>
    private List<string> GetUserMembership(List<string> rolenames, HashSet<string> visited)
    {
      List<string> memberships = new List<string>();
      // Using visited.Add as the filter both marks a role and skips it if it was seen before in
      // this walk, even in another branch. Because Where is evaluated lazily, a name repeated in
      // rolenames is also skipped on its second appearance.
      foreach (string role in rolenames.Where(visited.Add))
      {
        DirectorySearcher searcher
          = new DirectorySearcher(this.root, string.Format("(&(objectCategory=group)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(role)));
        searcher.PropertiesToLoad.Add("memberOf");
        SearchResult roleEntry = searcher.FindOne();
        // A name that doesn't match a group adds nothing.
        if (roleEntry != null)
        {
          ConditionLog
            .Debug("MembershipResolver.GetUserMembership - the role {0} is included into another role", role);
          List<string> subLevelmemberships = new List<string>();
          for (int i = 0; i < roleEntry.Properties["memberOf"].Count; i++)
          {
            string membership = GetsAMAccountNameByDN((string)roleEntry.Properties["memberOf"][i]);
            if (!string.IsNullOrEmpty(membership) && !subLevelmemberships.Contains(membership)
              && this.IsGroupIn(membership, this.root))
            {
              subLevelmemberships.Add(membership);
            }
          }
          // Example: A is in B and B is in C. The call for [A] adds B and recurses on [B]. That
          // call adds C and recurses on [C], which has no parents and returns nothing. The result
          // is B, C.
          AddUnique(memberships, subLevelmemberships);
          // Recursion goes one level up at a time and stops at groups that have no parents or
          // were visited.
          AddUnique(memberships, GetUserMembership(subLevelmemberships, visited));
        }
      }

      return memberships;
    }

    public string GetUserPrimaryGroup(string username)
    {
      DirectorySearcher searcher =
        new DirectorySearcher(this.root, string.Format("(&(objectCategory=person)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(username)));
      searcher.PropertiesToLoad.Add("primaryGroupID");
      SearchResult userEntry = searcher.FindOne();

      string groupName = null;

      if (userEntry != null)
      {
        ConditionLog.Debug("MembershipResolver.GetUserPrimaryGroup - The user {0} was found", username);

        // primaryGroupID holds the number of the user's primary group, which is matched against
        // each group's primaryGroupToken below.
        int groupId = (int)userEntry.Properties["primaryGroupID"][0];

        using DirectoryEntry userDirectoryEntry = userEntry.GetDirectoryEntry();
        // tokenGroups is a constructed attribute, so RefreshCache must fetch it before it can be
        // read. It lists the SIDs of the groups in the user's token, and the primary group is
        // among them.
        userDirectoryEntry.RefreshCache(new string[] { "tokenGroups" });

        StringBuilder filter = new StringBuilder();
        // Builds one OR filter over all those SIDs, shaped like
        // "(|(objectSid=<sid1>)(objectSid=<sid2>))", so a single search fetches every candidate
        // group.
        filter.Append("(|");
        foreach (byte[] bytes in userDirectoryEntry.Properties["tokenGroups"])
        {
          filter.AppendFormat("(objectSid={0})", BuildOctetString(bytes));
        }
        filter.Append(")");

        searcher = new DirectorySearcher(this.root, filter.ToString());
        searcher.PropertiesToLoad.Add("primaryGroupToken");
        searcher.PropertiesToLoad.Add(Constants.ENTITY_NAME);

        ConditionLog.Debug("MembershipResolver.GetUserPrimaryGroup - Trying to find the primary group name for user {0}", username);
        // SafeFindAll returns null on InvalidOperationException or NotSupportedException; no
        // primary group is found then.
        using SearchResultCollection tokenGroupEntries = this.SafeFindAll(searcher);
        if (tokenGroupEntries == null)
        {
          return groupName;
        }

        foreach (SearchResult group in tokenGroupEntries)
        {
          // The loop stops at the first group whose token equals the user's primaryGroupID; if no
          // group matches, the result stays null.
          int primaryGroupToken = (int)group.Properties["primaryGroupToken"][0];

          if (groupId == primaryGroupToken)
          {
            groupName = (string)group.Properties[Constants.ENTITY_NAME][0];
            ConditionLog.Debug("MembershipResolver.GetUserPrimaryGroup - primary group {0} found for user {1}", groupName, username);

            break;
          }
        }
      }

      return groupName;
    }

    private string BuildOctetString(byte[] bytes)
    {
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < bytes.Length; i++)
      {
        // Each byte becomes a backslash and two uppercase hex digits, the form LDAP filters take
        // for binary values: bytes 1, 5 and 255 give "\01\05\FF".
        sb.AppendFormat(@"\{0}", bytes[i].ToString("X2"));
      }
      return sb.ToString();
    }

    /// <summary>
    /// Replaces the characters that have meaning in an LDAP filter value with a backslash and their
    /// hex code; for example, "a*(b)" becomes "a\2a\28b\29". The backslash is handled in the same
    /// single pass, so the codes it produces are never escaped again. Null or empty input is
    /// returned unchanged.
    /// </summary>
    private static string EscapeFilterValue(string value)
    {
      if (string.IsNullOrEmpty(value))
      {
        return value;
      }

      StringBuilder sb = new StringBuilder();
      foreach (char c in value)
      {
        switch (c)
        {
          case '\\':
            sb.Append(@"\5c");
            break;
          case '*':
            sb.Append(@"\2a");
            break;
          case '(':
            sb.Append(@"\28");
            break;
          case ')':
            sb.Append(@"\29");
            break;
          case '\0':
            sb.Append(@"\00");
            break;
          default:
            sb.Append(c);
            break;
        }
      }
      return sb.ToString();
    }

    private static string EscapeFilterPattern(string pattern)
    {
      if (string.IsNullOrEmpty(pattern))
      {
        return pattern;
      }

      // Keeps '*' as a wildcard and escapes everything between the stars: "adm*(x)" gives
      // "adm*\28x\29", and "*" stays "*", which matches every account.
      return string.Join("*", pattern.Split('*').Select(EscapeFilterValue));
    }

    public List<string> GetRoleMembers(string rolename)
    {
      return GetRoleMembers(rolename, false);
    }

    public List<string> GetRoleMembers(string rolename, bool includeIndirectMembers)
    {
      // A user pattern of "*" means every member.
      return GetRoleMembers(rolename, "*", includeIndirectMembers);
    }

    public List<string> GetRoleMembers(string rolename, string userPattern)
    {
      return GetRoleMembers(rolename, userPattern, false);
    }

    /// <summary>
    /// visited holds the groups already looked at on the way down, so nested groups that contain
    /// each other end; callers leave it out.
    /// </summary>
    public List<string> GetRoleMembers(string roleName, string userPattern, bool includeIndirectMembers, HashSet<string> visited = null)
    {
      List<string> users = new List<string>();
      visited = visited ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // A role already visited on this walk returns an empty list, which ends a cycle of nested
      // groups.
      if (!visited.Add(roleName))
      {
        return users;
      }

      DirectorySearcher searcher
        = new DirectorySearcher(this.root, string.Format("(&(objectCategory=group)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(roleName)));
      searcher.PropertiesToLoad.Add("primaryGroupToken");
      SearchResult roleEntry = searcher.FindOne();
      if (roleEntry == null)
      {
        ConditionLog.Debug("MembershipResolver.GetRoleMembers - the role {0} wasn't found, returning the empty user list", roleName);
        return users;
      }

      // roleEntry.Path carries a server prefix. Parse strips it so the bare DN can be compared
      // with memberOf values.
      DNParser roleDN = DNParser.Parse(roleEntry.Path);
      int groupID = (int)roleEntry.Properties["primaryGroupToken"][0];
      // A member is a user whose memberOf holds this group's DN or whose primaryGroupID equals
      // this group's token, narrowed by the account-name pattern.
      string filter = string.Format("(&(objectCategory=person)({0}={1})(|(primaryGroupID={2})(memberOf={3})))",
        Constants.ENTITY_NAME, EscapeFilterPattern(userPattern), groupID, EscapeFilterValue(roleDN.ToString()));
      searcher = new DirectorySearcher(this.root, filter);
      // Paged, so a role with more members than the server's size limit is listed whole.
      searcher.PageSize = 1000;
      using SearchResultCollection directEntries = this.SafeFindAll(searcher);
      if (directEntries != null)
      {
        ConditionLog.Debug("MembershipResolver.GetRoleMembers - the role {0} contains the users of pattern {1}", roleName, userPattern);
        foreach (SearchResult userEntry in directEntries)
        {
          // Empty names and repeats are skipped, and the list keeps the order the search returned.
          string user = (string)userEntry.Properties[Constants.ENTITY_NAME][0];
          if(!string.IsNullOrEmpty(user) && !users.Contains(user))
          {
            users.Add(user);
          }
        }

        // Indirect members come from recursing into each group nested in this role; a group
        // already visited adds nothing, so a cycle of nested groups ends.
        if (includeIndirectMembers)
        {
          ConditionLog.Debug("MembershipResolver.GetRoleMembers - searching for the indirect role members");

          // Finds groups whose memberOf names this role, that is, groups nested directly in it.
          filter = string.Format("(&(objectCategory=group)(memberOf={0}))", EscapeFilterValue(roleDN.ToString()));
          searcher = new DirectorySearcher(this.root, filter);
          using SearchResultCollection indirectEntries = this.SafeFindAll(searcher);
          if (indirectEntries != null)
          {
            foreach (SearchResult indirectRoleEntry in indirectEntries)
            {
              DNParser indirectRoleDN = DNParser.Parse(indirectRoleEntry.Path);
              // The nested group's DN is mapped back to an account name because GetRoleMembers
              // takes names.
              string indirectRole = this.GetsAMAccountNameByDN(indirectRoleDN.ToString());
              if (!string.IsNullOrEmpty(indirectRole))
              {
                // The nested call shares visited and always asks for indirect members, so nesting
                // of any depth is followed. Its results merge in without duplicates.
                users = AddUnique(users, GetRoleMembers(indirectRole, userPattern, true, visited));
              }
            }
          }
        }
      }

      return users;
    }

    private List<string> AddUnique(List<string> entries, List<string> members)
    {
      foreach (string username in members)
      {
        // Contains is a case-sensitive linear scan, unlike the case-insensitive visited sets, so
        // "Admins" and "admins" both stay.
        if (!entries.Contains(username))
        {
          entries.Add(username);
        }
      }

      // Returns the same list that was passed in, after adding to it.
      return entries;
    }

    /// <summary>
    /// Exceptions of other types propagate. Callers must handle the null result.
    /// </summary>
    private SearchResultCollection SafeFindAll(DirectorySearcher searcher)
    {
      SearchResultCollection results = null;
      try
      {
        results = searcher.FindAll();
      }
      catch (System.InvalidOperationException ioe)
      {
        Log.Error("Can't get the direct members", ioe, this);
      }
      catch (System.NotSupportedException nse)
      {
        Log.Error("Can't search the specified directory", nse, this);
      }

      return results;
    }

    public bool IsUserInRole(string username, string rolename)
    {
      // Whether nested groups count comes from Settings.IndirectMembership.
      return IsUserInRole(username, rolename, Settings.IndirectMembership);
    }

    /// <summary>
    /// visited holds the groups already looked at on the way down, so nested groups that contain
    /// each other end; callers leave it out.
    /// </summary>
    public bool IsUserInRole(string username, string rolename, bool assumeIndirectMembership, HashSet<string> visited = null)
    {
      visited = visited ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // A role met again on the same walk answers false, so nested groups that contain each other
      // end.
      if (!visited.Add(rolename))
      {
        return false;
      }

      string filter = string.Format("(&(objectCategory=group)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(rolename));
      DirectorySearcher searcher = new DirectorySearcher(this.root, filter);
      searcher.PropertiesToLoad.Add("primaryGroupToken");
      SearchResult role = searcher.FindOne();
      if (role == null)
      {
        ConditionLog.Debug("MembershipResolver.IsUserInRole - the role {0} wasn't found", rolename);
        return false;
      }

      int groupId = (int)role.Properties["primaryGroupToken"][0];
      DNParser roleDN = DNParser.Parse(role.Path);
      // One search tests both direct routes: memberOf holds the role's DN, or primaryGroupID
      // equals the role's token.
      searcher = new DirectorySearcher(this.root, string.Format("(&(objectCategory=person)({0}={1})(|(primaryGroupID={2})(memberOf={3})))",
        Constants.ENTITY_NAME, EscapeFilterValue(username), groupId, EscapeFilterValue(roleDN.ToString())));
      SearchResult userEntry = searcher.FindOne();
      if(userEntry != null)
      {
        ConditionLog.Debug("MembershipResolver.IsUserInRole - the user {0} is found in a role {1}", userEntry, role);
        return true;
      }
      else
      {
        if (assumeIndirectMembership)
        {
          ConditionLog.Debug("MembershipResolver.IsUserInRole - assuming the indirect membership");
          
          filter = string.Format("(&(objectCategory=group)(memberOf={0}))", EscapeFilterValue(roleDN.ToString()));
          searcher = new DirectorySearcher(this.root, filter);
          using SearchResultCollection indirectEntries = this.SafeFindAll(searcher);
          if (indirectEntries != null)
          {
            foreach (SearchResult indirectRoleEntry in indirectEntries)
            {
              DNParser indirectRoleDN = DNParser.Parse(indirectRoleEntry.Path);
              string indirectRole = this.GetsAMAccountNameByDN(indirectRoleDN.ToString());
              // Depth-first: the first nested group that holds the user returns true at once, and
              // the remaining groups aren't searched.
              if (!string.IsNullOrEmpty(indirectRole) && IsUserInRole(username, indirectRole, true, visited))
              {
                return true;
              }
            }
          }
        }
 
        return false;
      }
    }

    public void Dispose()
    {
    }
  }
}
