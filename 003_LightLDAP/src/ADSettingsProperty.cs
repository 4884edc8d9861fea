/*
 * Marks settings properties as backed by a directory attribute and reads that attribute's type and
 * name from the property's CustomProviderData text. The text is split at '|': a first part of "ad"
 * flags the property, the second part gives the type and the third gives the directory attribute
 * name. Callers can run IsADProperty as a test before constructing an ADSettingsProperty. The
 * constructor copies the base property and then parses the same text into adType and adName. Size
 * is delegated to the value object that SettingsPropertyValueFactory builds for this property.
 */
using Sitecore.Diagnostics;
using System;
using System.Configuration;

namespace LightLDAP
{
  public enum ADAttributeType
  {
    AccessPoint,
    Address,
    Boolean,
    CaseInsensitiveString,
    CaseSensitiveString,
    DistinguishedName,
    DistinguishedNameWithString,
    DNBinary,
    Enumeration,
    GeneralizedTime,
    IA5String,
    Integer,
    LargeInteger,
    NTSecurityDescriptor,
    NumericalString,
    ObjectIdentifier,
    OctetString,
    ORName,
    PrintCaseString,
    ReplicaLink,
    SID,
    UnicodeString,
    UTCCodedTime
  }

  public class ADSettingsProperty : SettingsProperty
  {
    private string adType;
    private string adName;

    public static bool IsADProperty(SettingsProperty property)
    {
      // A missing attribute and a non-string value both give null through the as cast, and both
      // count as not a directory property.
      string customProviderData = property.Attributes["CustomProviderData"] as string;
      if (string.IsNullOrEmpty(customProviderData))
      {
        ConditionLog.Debug("ADSettingsProperty.IsADProperty - {0} is not AD property", property.Name);
        return false;
      }

      string[] customData = customProviderData.Split('|');
      // Only the first part decides, and the match is case-sensitive: "ad|integer" qualifies,
      // while "AD|integer" and "ldap" don't. Split on a non-empty string always yields at least
      // one part, so the result rests on the value.
      if (customData.Length > 0 && customData[0] == "ad")
      {
        ConditionLog.Debug("ADSettingsProperty.IsADProperty - {0} is AD property", property.Name);
        return true;
      }
      else
      {
        ConditionLog.Debug("ADSettingsProperty.IsADProperty - {0} is not AD property", property.Name);
        return false;
      }
    }

    public ADSettingsProperty(SettingsProperty property) : base(property)
    {
      ConditionLog.Debug("ADSettingsProperty.ctor - creating AD property {0}", property.Name);
      // Reads from this.Attributes, which the base constructor initializer has already filled, so
      // the parse sees the copied attributes.
      SetADSpecificFields(this.Attributes["CustomProviderData"] as string);
    }

    private void SetADSpecificFields(string customData)
    {
      // The assert runs before splitting, so a property with no CustomProviderData fails here
      // instead of ending up with null fields.
      Assert.IsNotNullOrEmpty(customData, "The CustomProviderData is not set for this AD property");

      string[] data = customData.Split('|');
      // If the first part isn't "ad", both fields stay null and no error is raised.
      if (data.Length > 0 && data[0] == "ad")
      {
        // Missing parts fall back in order. "ad" alone gives the type "unicode string" and uses
        // the property's own Name. "ad|integer" keeps Name as the attribute name.
        // "ad|integer|employeeID" sets both.
        this.adType = (data.Length > 1) ? data[1] : Constants.DEFAULT_PROPERTY_TYPE;
        ConditionLog.Debug("ADSettingsProperty.SetADSpecificFields - adType is set to {0}", this.adType);
        this.adName = (data.Length > 2) ? data[2] : Name;
        ConditionLog.Debug("ADSettingsProperty.SetADSpecificFields - adName is set to {0}", this.adName);
      }
    }

    public string ADType
    {
      get
      {
        return this.adType;
      }
    }

    public string ADName
    {
      get
      {
        return this.adName;
      }
    }

    public int Size
    {
      get
      {
        // A new value object is created on every read, and its own Size override supplies the
        // number; an IntegerSettingsPropertyValue, for example, reports 4.
        return SettingsPropertyValueFactory.CreateSettingsPropertyValue(this).Size;
      }
    }
  }
}
