using System;
using System.Collections.Generic;

namespace LightLDAP
{
  /// <summary>
  /// Mapper: converts the different .NET types to Active Directory schema specific types
  /// </summary>
  public class ADTypeMapper
  {
    /// <summary>
    /// The one instance, created with the class, so threads using Mapper at once share it.
    /// </summary>
    private static ADTypeMapper mapper = new ADTypeMapper();

    /// <summary>
    /// Gets the mapper.
    /// </summary>
    /// <value>The mapper.</value>
    public static ADTypeMapper Mapper
    {
      get
      {
        if (mapper == null)
        {
          mapper = new ADTypeMapper();
        }

        return mapper;
      }
    }

    private ADTypeMapper()
    {
      typeMapper = new Dictionary<Type, string>();
    }

    /// <summary>
    /// Adds new type mapping
    /// </summary>
    /// <param name="netType">Type in .NET type system</param>
    /// <param name="adType">The type in Active Directory type system</param>
    public void AddMapping(Type netType, string adType)
    {
      // Adding a type that is already mapped is silently ignored; the first mapping stays in
      // place.
      if (!typeMapper.ContainsKey(netType))
      {
        typeMapper.Add(netType, adType);
      }
    }

    /// <summary>
    /// Removes the type mapping for the specific type
    /// </summary>
    /// <param name="netType">Type to remove</param>
    public void RemoveMapping(Type netType)
    {
      if (typeMapper.ContainsKey(netType))
      {
        typeMapper.Remove(netType);
      }
    }

    /// <summary>
    /// Clears the mapper
    /// </summary>
    public void Clear()
    {
      typeMapper.Clear();
    }

    public string this[Type netType]
    {
      get
      {
        // Throws KeyNotFoundException for a type that has no mapping.
        return typeMapper[netType];
      }
    }

    private Dictionary<Type, string> typeMapper;
  }
}
