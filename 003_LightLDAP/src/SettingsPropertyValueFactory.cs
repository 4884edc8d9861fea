/*
 * Chooses the value wrapper for a directory-backed profile property from its ADType text, logging
 * each choice. Only the three listed type names are accepted, so a new attribute type needs both a
 * wrapper class and a case here.
 */
using System.Configuration.Provider;
namespace LightLDAP
{
    public static class SettingsPropertyValueFactory
    {
        public static ADSettingsPropertyValue CreateSettingsPropertyValue(ADSettingsProperty property)
        {
            ADSettingsPropertyValue value;

            // String switch matching is exact and case-sensitive, so "Boolean" or a name with a
            // stray space falls through to the default case.
            switch (property.ADType)
            {
                case "unicode string":

                    ConditionLog.Debug("SettingsPropertyValueFactory.CreateSettingsPropertyValue - returning string value for a property {0} ({1})", property.Name, property.ADName);

                    value = new StringSettingsPropertyValue(property);
                    break;

                case "boolean":

                    ConditionLog.Debug("SettingsPropertyValueFactory.CreateSettingsPropertyValue - returning boolean value for a property {0} ({1})", property.Name, property.ADName);

                    value = new BooleanSettingsPropertyValue(property);
                    break;

                case "integer":

                    ConditionLog.Debug("SettingsPropertyValueFactory.CreateSettingsPropertyValue - returning integer value for a property {0} ({1})", property.Name, property.ADName);

                    value = new IntegerSettingsPropertyValue(property);
                    break;

                default:
                // Any other ADType, null included, throws here instead of returning null.
                // GetPropertyValues catches it and logs that property as failed.
                throw new ProviderException("Unknown native type");

            }

            return value;
        }
    }
}
