/*
 * Integer form of a directory property value: it passes the stored value as a single unboxed int
 * and reports a size of four bytes.
 */
using System.Configuration;

namespace LightLDAP
{
  public class IntegerSettingsPropertyValue : ADSettingsPropertyValue
  {
    public IntegerSettingsPropertyValue(SettingsProperty property) : base(property)
    {}

    public override object[] ToParamArray()
    {
      return new object[] { (int)PropertyValue };
    }

    public override int Size
    {
      get
      {
        return sizeof(int);
      }
    }
  }
}
