using System;
using System.Configuration;

namespace LightLDAP
{
  /// <summary>
  /// Settings property value for Active Directory
  /// </summary>
  public abstract class ADSettingsPropertyValue: SettingsPropertyValue
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ADSettingsPropertyValue"/> class.
    /// </summary>
    /// <param name="property">The property.</param>
    public ADSettingsPropertyValue(SettingsProperty property) 
      : base(property)
    {
    }

    #region Public Methods
    #region Abstract Methods

    /// <summary>
    /// Converts the value to the array using the specific AD schema property format
    /// </summary>
    /// <returns>Array of the converted values</returns>
    public abstract object[] ToParamArray();
    #endregion
    #endregion

    /// <summary>
    /// Gets the length of the property value in bytes
    /// </summary>
    /// <value>The length of the property value in bytes</value>
    public abstract int Size { get; }
  }
}
