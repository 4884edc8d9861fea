using System.Configuration;

namespace LightLDAP
{
  /// <summary>
  /// <see cref="ADSettingsPropertyValue"/> implementation for <see cref="string"/> value
  /// </summary>
  public class StringSettingsPropertyValue : ADSettingsPropertyValue
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="StringSettingsPropertyValue"/> class.
    /// </summary>
    /// <param name="property">The property.</param>
    public StringSettingsPropertyValue(SettingsProperty property) 
      : base(property)
    {
    }

    /// <summary>
    /// Converts <see cref="string"/> value to array.
    /// </summary>
    /// <returns>
    /// Array of object with a single <see cref="string"/> value of <see cref="SettingsPropertyValue.PropertyValue"/> 
    /// if the value is not null or the empty array if the value has a zero length
    /// </returns>
    public override object[] ToParamArray()
    {
      if (string.IsNullOrEmpty((string)PropertyValue))
      {
        return new object[0];
      }
      else
      {
        return new object[] { (string)PropertyValue };
      }
    }

    /// <summary>
    /// Gets the length of the property value in bytes
    /// </summary>
    /// <value>The length of the property value in bytes</value>
    public override int Size
    {
      // Counts two bytes per UTF-16 character, so "abc" gives 6. A null value throws here.
      get { return ((string)PropertyValue).Length * 2; }
    }
  }
}
