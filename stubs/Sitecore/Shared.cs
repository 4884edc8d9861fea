// Stand-in for the CMS host API (parts 002, 003, 004): the members both generations call.
// Settings come from the site's <appSettings>; IDs are GUIDs written as {XXXXXXXX-...}.
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Sitecore.Configuration
{
    public static class Settings
    {
        public static string GetSetting(string name)
        {
            return GetSetting(name, string.Empty);
        }

        /// <summary>
        /// This stub reads appSettings only, unlike the host, which reads its own settings section,
        /// so a setting placed only in that section falls back to the default here.
        /// </summary>
        public static string GetSetting(string name, string defaultValue)
        {
            return ConfigurationManager.AppSettings[name] ?? defaultValue;
        }

        public static bool GetBoolSetting(string name, bool defaultValue)
        {
            bool result;
            return bool.TryParse(GetSetting(name, null), out result) ? result : defaultValue;
        }
    }
}

namespace Sitecore.Data
{
    public class ID
    {
        private readonly Guid guid;

        public ID(Guid guid)
        {
            this.guid = guid;
        }

        public static readonly ID Null = new ID(Guid.Empty);

        public static ID NewID
        {
            get { return new ID(Guid.NewGuid()); }
        }

        public bool IsNull
        {
            get { return this.guid == Guid.Empty; }
        }

        public static ID Parse(string value)
        {
            return new ID(Guid.Parse(value));
        }

        public static bool TryParse(string value, out ID result)
        {
            Guid guid;
            result = Guid.TryParse(value, out guid) ? new ID(guid) : null;
            return result != null;
        }

        /// <summary>Parses a pipe separated list of IDs, skipping blanks.</summary>
        public static ID[] ParseArray(string value)
        {
            var result = new List<ID>();
            foreach (var part in (value ?? string.Empty).Split('|'))
            {
                if (part.Trim().Length > 0)
                {
                    result.Add(Parse(part.Trim()));
                }
            }
            return result.ToArray();
        }

        public override bool Equals(object obj)
        {
            var other = obj as ID;
            return !ReferenceEquals(other, null) && other.guid == this.guid;
        }

        public override int GetHashCode()
        {
            return this.guid.GetHashCode();
        }

        public static bool operator ==(ID a, ID b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ID a, ID b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return this.guid.ToString("B").ToUpperInvariant();
        }
    }
}
