/*
 * Declares a class with no members beyond an empty public parameterless constructor.
 */
namespace melnobex.LDAP.sitecore_modules.LDAP.Classes
{
	public class Util
	{
		public Util()
		{
		}
	}
}
