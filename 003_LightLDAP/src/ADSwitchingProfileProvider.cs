/*
 * Merges profile data coming from the several providers behind the switching provider. Each
 * listing and search call takes the base result and folds entries that share a user name into a
 * single ProfileInfo. Property reads ask every wrapped provider in order and keep the first value
 * found for each property name. Writes send the whole collection to every provider. Both reads and
 * writes need a non-empty "UserName" in the settings context.
 */
using System;
using System.Configuration;
using System.Web.Profile;
using Sitecore.Diagnostics;
using Sitecore.Security;

namespace LightLDAP
{
  public class ADSwitchingProfileProvider : SwitchingProfileProvider
  {
    public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
    {
      // totalRecords is passed on from the base call unchanged; only the returned page is merged.
      ProfileInfoCollection profiles = base.GetAllProfiles(authenticationOption, pageIndex, pageSize, out totalRecords);

      return GetSortedProfiles(profiles);
    }

    public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
    {
      ProfileInfoCollection profiles = base.FindInactiveProfilesByUserName(authenticationOption, usernameToMatch, userInactiveSinceDate, pageIndex, pageSize, out totalRecords);

      return GetSortedProfiles(profiles);
    }


    public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
      ProfileInfoCollection profiles = base.FindProfilesByUserName(authenticationOption, usernameToMatch, pageIndex, pageSize, out totalRecords);

      return GetSortedProfiles(profiles);
    }


    public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
    {
      ProfileInfoCollection profiles = base.GetAllInactiveProfiles(authenticationOption, userInactiveSinceDate, pageIndex, pageSize, out totalRecords);

      return GetSortedProfiles(profiles);
    }

    public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
    {
      int count = 0;

      // Page 0 with int.MaxValue as the size asks for every inactive profile, and the count is
      // read from the out value set by the base call.
      GetAllInactiveProfiles(authenticationOption, userInactiveSinceDate, 0, int.MaxValue, out count);

      return count;
    }

    /// <summary>
    /// Builds a new collection with one entry per user name, keeping the order in which names first
    /// appear. Each lookup scans the result linearly.
    /// </summary>
    private ProfileInfoCollection GetSortedProfiles(ProfileInfoCollection allUnsortedProfiles)
    {
      ProfileInfoCollection result = new ProfileInfoCollection();

      foreach (ProfileInfo profile in allUnsortedProfiles)
      {
        ProfileInfo existentProfile = GetProfile(result, profile.UserName);

        if (existentProfile != null)
        {
          // The collection is keyed by user name, so the old entry has to go before the merged one
          // can be added.
          result.Remove(existentProfile.UserName);
          result.Add(GetMergedProfile(existentProfile, profile));
        }
        else
        {
          result.Add(profile);
        }
      }

      return result;
    }

    /// <summary>
    /// The merged profile is anonymous if either input is, takes the later of each date and the sum
    /// of the sizes. For example, sizes 100 and 40 give 140.
    /// </summary>
    private ProfileInfo GetMergedProfile(ProfileInfo existentProfile, ProfileInfo profile)
    {
      string userName = existentProfile.UserName;

      bool isAnonymous = existentProfile.IsAnonymous || profile.IsAnonymous;

      // When the dates are equal, Compare returns 0 and the second profile's date is taken, which
      // has the same value.
      DateTime lastActivityDate = DateTime.Compare(existentProfile.LastActivityDate, profile.LastActivityDate) > 0 ? existentProfile.LastActivityDate : profile.LastActivityDate;
      DateTime lastUpdatedDate = DateTime.Compare(existentProfile.LastUpdatedDate, profile.LastUpdatedDate) > 0 ? existentProfile.LastUpdatedDate : profile.LastUpdatedDate;

      int size = existentProfile.Size + profile.Size;

      return new ProfileInfo(userName, isAnonymous, lastActivityDate, lastUpdatedDate, size);
    }

    private ProfileInfo GetProfile(ProfileInfoCollection profiles, string username)
    {
      foreach (ProfileInfo profile in profiles)
      {
        // The == comparison is ordinal and case-sensitive, so names that differ only in case stay
        // separate.
        if (profile.UserName == username)
        {
          return profile;
        }
      }

      return null;
    }


    /// <summary>
    /// Gets a collection of settings property values from all providers
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="collection">The collection.</param>
    /// <returns></returns>
    public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
    {
      #region Assertion
      Assert.ArgumentNotNull(context, "context");

      string username = context["UserName"] as string;
      Assert.IsNotNullOrEmpty(username, "No user name in SettingsContext");
      #endregion

      SettingsPropertyValueCollection result = new SettingsPropertyValueCollection();

      // Wrappers are asked in order, and a property already filled by an earlier provider keeps
      // that earlier value.
      foreach (ProfileProviderWrapper current in this.Wrappers)
      {
        // Each provider gets the context localized through its wrapper.
        foreach (SettingsPropertyValue value in current.Provider.GetPropertyValues(current.Localize(context), collection))
        {
          // The indexer returns null for a name that isn't in the collection yet.
          if (result[value.Name] == null)
          {
            result.Add(value);
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Sets a collection of profile data properties values for all profile providers
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="collection">The collection.</param>
    public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
    {
      #region Assertion
      Assert.ArgumentNotNull(context, "context");
      Assert.ArgumentNotNull(collection, "collection");

      string username = context["UserName"] as string;
      Assert.IsNotNullOrEmpty(username, "No user name in SettingsContext");
      #endregion

      foreach (ProfileProviderWrapper current in this.Wrappers)
      {
        // Every provider receives the full collection, not only the properties it returned on
        // read.
        current.Provider.SetPropertyValues(current.Localize(context), collection);
      }
    }
  }
}
