/*
 * Holds the fixed strings shared by the LDAP code: directory attribute names used in search
 * filters, and fallback values for the domain, property type, user comment and switcher name.
 */
namespace LightLDAP
{
  public static class Constants
  {
    public const string ENTITY_NAME = "sAMAccountName";
    public const string DEFAULT_DOMAIN = "sitecore";
    public const string CN = "cn";
    public const string DN = "distinguishedName";
    public const string NULL_DOMAIN_KEY = "0";
    public const string DEFAULT_PROPERTY_TYPE = "unicode string";
    public const string DEFAULT_COMMENT = "please enter a comment here";
    public const string DEFAULT_SWITCHER_NAME = "switcher";
  }
}
