// Stands in for System.Web.Security.ActiveDirectoryMembershipUser, which Mono's System.Web lacks at run time:
// a MembershipUser made by ActiveDirectoryMembershipProvider (ProviderUserKey is the user's SecurityIdentifier).
// Compiled into part 003's assembly (see LightLDAP.csproj), so the type keeps its framework name.
using System;

namespace System.Web.Security
{
    public class ActiveDirectoryMembershipUser : MembershipUser
    {
        public ActiveDirectoryMembershipUser(string providerName, string name, object providerUserKey, string email, string passwordQuestion,
            string comment, bool isApproved, bool isLockedOut, DateTime creationDate, DateTime lastLoginDate, DateTime lastActivityDate,
            DateTime lastPasswordChangedDate, DateTime lastLockoutDate)
            : base(providerName, name, providerUserKey, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate,
                lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockoutDate)
        {
        }
    }
}
