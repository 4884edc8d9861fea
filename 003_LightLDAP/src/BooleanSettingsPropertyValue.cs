/*
 * Wraps a boolean profile value so it is written to the directory as a one-element parameter array
 * of size 1.
 */
using System.Configuration;

namespace LightLDAP
{
    public class BooleanSettingsPropertyValue : ADSettingsPropertyValue
    {
        public BooleanSettingsPropertyValue(SettingsProperty property)
            : base(property)
        {
        }

        public override object[] ToParamArray()
        {
            // This unboxing cast needs PropertyValue to hold a bool; null or any other type throws
            // InvalidCastException.
            return new object[] { (bool)this.PropertyValue };
        }

        public override int Size
        {
            get
            {
                return 1;
            }
        }
    }
}
