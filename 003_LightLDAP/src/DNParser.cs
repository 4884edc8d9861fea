using Sitecore.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LightLDAP
{
  internal class DNParser
  {
    private string dnName;
    List<string> cn;
    List<string> ou;
    List<string> dc;

    public DNParser(string dn)
    {
      dnName = dn;
      cn = new List<string>();
      ou = new List<string>();
      dc = new List<string>();

      // The DN is split only at commas that aren't escaped, so "CN=Smith\, John,OU=Users" gives
      // the parts "CN=Smith\, John" and "OU=Users".
      string[] parts = Regex.Split(dn, @"(?<!\\),");
      foreach (string part in parts)
      {
        // Matching is case-insensitive and checks only the prefix, so a part with a space before
        // its key, like " OU=Sales", is skipped. A value keeps its escape backslashes, as in
        // "Smith\, John".
        if (part.StartsWith("cn=", StringComparison.InvariantCultureIgnoreCase))
        {
          cn.Add(part.Substring(3));
        }
        else if (part.StartsWith("ou=", StringComparison.InvariantCultureIgnoreCase))
        {
          ou.Add(part.Substring(3));
        }
        else if (part.StartsWith("dc=", StringComparison.InvariantCultureIgnoreCase))
        {
          dc.Add(part.Substring(3));
        }
      }
    }

    public string Name
    {
      get
      {
        // Returns the first CN, which is the leftmost one and so the entry's own name:
        // "CN=Admins,OU=Groups,DC=corp" gives "Admins".
        return cn[0];
      }
    }

    public string DN
    {
      get
      {
        return dnName;
      }
    }

    public override string ToString()
    {
      return dnName;
    }

    public static DNParser Parse(string path)
    {
      Assert.IsNotNullOrEmpty(path, "The path can't be empty");

      string tobeParsed = "";
      if (path.ToLower().IndexOf("cn=") > -1)
      {
        tobeParsed = path.Substring(path.ToLower().IndexOf("cn="));
      }
      else if (path.ToLower().IndexOf("ou=") > -1)
      {
        tobeParsed = path.Substring(path.ToLower().IndexOf("ou="));
      }
      else
      {
        tobeParsed = path.Substring(path.ToLower().IndexOf("dc="));
      }

      return new DNParser(tobeParsed);
    }

    public static string TrimDomain(string name)
    {
      int pos = name.IndexOf('\\');
      if (pos > -1)
      {
        return name.Substring(pos + 1);
      }
      else
      {
        return name;
      }      
    }

    public static string[] TrimDomain(string[] names)
    {
      // Builds a new array of the same length and leaves the input array unchanged.
      string[] result = new string[names.Length];
      for (int i = 0; i < names.Length; i++)
      {
        result[i] = TrimDomain(names[i]);
      }

      return result;
    }
  }
}
