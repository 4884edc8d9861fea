// Stands in for the LDAP server's filter evaluation (RFC 4515 strings as AD takes them): &, |, !, equality,
// presence, substrings with *, \XX escapes (binary values such as objectSid), and the bitwise AND matching
// rule 1.2.840.113556.1.4.803. An invalid filter throws ArgumentException as DirectorySearcher does.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// Compiles a filter string into a predicate over directory objects by recursive descent. Parse
    /// wraps a bare item in parentheses, ParseFilter reads one parenthesised group and recurses for
    /// &amp;, | and !, and ParseItem compiles each leaf. Any parse error surfaces as
    /// ArgumentException.
    /// </summary>
    internal static class LdapFilter
    {
        private const string BitwiseAnd = "1.2.840.113556.1.4.803";

        public static Func<DirectoryObject, bool> Parse(string filter, string server)
        {
            string text = filter.Trim();
            if (!text.StartsWith("("))
            {
                text = "(" + text + ")";
            }
            try
            {
                int position = 0;
                Func<DirectoryObject, bool> result = ParseFilter(text, ref position, server);
                if (position != text.Length)
                {
                    throw new FormatException();
                }
                return result;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentOutOfRangeException || ex is IndexOutOfRangeException)
            {
                throw new ArgumentException("The (" + filter + ") search filter is invalid.");
            }
        }

        private static Func<DirectoryObject, bool> ParseFilter(string text, ref int position, string server)
        {
            while (text[position] == ' ') position++;
            Expect(text, ref position, '(');
            Func<DirectoryObject, bool> result;
            char kind = text[position];
            if (kind == '&' || kind == '|' || kind == '!')
            {
                position++;
                var parts = new List<Func<DirectoryObject, bool>>();
                while (text[position] != ')')
                {
                    parts.Add(ParseFilter(text, ref position, server));
                    while (text[position] == ' ') position++;
                }
                if (parts.Count == 0 || (kind == '!' && parts.Count != 1))
                {
                    throw new FormatException();
                }
                if (kind == '&') result = o => parts.All(p => p(o));
                else if (kind == '|') result = o => parts.Any(p => p(o));
                else result = o => !parts[0](o);
            }
            else
            {
                int end = text.IndexOf(')', position);
                result = ParseItem(text.Substring(position, end - position), server);
                position = end;
            }
            Expect(text, ref position, ')');
            return result;
        }

        private static void Expect(string text, ref int position, char c)
        {
            if (text[position++] != c)
            {
                throw new FormatException();
            }
        }

        private static Func<DirectoryObject, bool> ParseItem(string item, string server)
        {
            int eq = item.IndexOf('=');
            string name = item.Substring(0, eq), value = item.Substring(eq + 1);
            // Items with >=, <= or ~= are rejected here as invalid, unlike AD, which accepts
            // ordering and approximate matches.
            if (name.Length == 0 || "~<>".Contains(name[name.Length - 1]) || value.Length == 0)
            {
                throw new FormatException();
            }
            if (name.EndsWith(":"))
            {
                // attribute:rule:=value, the only extensible match the code uses being the bitwise AND
                string[] parts = name.TrimEnd(':').Split(':');
                // Only the bitwise AND rule is known. The bitwise OR rule 1.2.840.113556.1.4.804
                // and the in-chain rule 1.2.840.113556.1.4.1941, which AD evaluates, are rejected
                // here as invalid filters.
                if (parts.Length != 2 || parts[1] != BitwiseAnd)
                {
                    throw new FormatException();
                }
                int mask = int.Parse(Encoding.UTF8.GetString(Unescape(value)));
                return o => LdifDirectory.Values(o, parts[0], server).Any(v => v is int && ((int)v & mask) == mask);
            }
            if (!name.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == ';'))
            {
                throw new FormatException();
            }
            if (value == "*")
            {
                return o => LdifDirectory.Values(o, name, server).Count > 0;
            }
            if (value.Contains("*"))
            {
                // initial*any*final: the pieces in order, the first at the start, the last at the end
                var pattern = new Regex("^" + string.Join(".*", value.Split('*').Select(p => Regex.Escape(Encoding.UTF8.GetString(Unescape(p))))) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return o => LdifDirectory.Values(o, name, server).Any(v => !(v is byte[]) && pattern.IsMatch(v.ToString()));
            }
            byte[] assertion = Unescape(value);
            return o => LdifDirectory.Values(o, name, server).Any(v => LdifDirectory.ValueEquals(name, v, assertion));
        }

        /// <summary>Turns \XX escapes into their octets; everything else is UTF-8.</summary>
        private static byte[] Unescape(string value)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\')
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else if (value[i] == '(' || value[i] == ')')
                {
                    throw new FormatException();
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
                }
            }
            return bytes.ToArray();
        }
    }
}
