// Stand-in for the oldest generation of the CMS host's content API (part 001): MasterFactory,
// IMasterItem, IMasterVersion and the publisher. One in-memory database loaded from content.xml
// (embedded in this assembly); item paths and field names match without regard to case, as in the host.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Sitecore
{
    /// <summary>
    /// Holds one in-memory item tree, read once into a static field from the embedded content.xml:
    /// each element's field children become fields, matched without regard to case, and its item
    /// children become child items, recursively. GetItem walks a slash path from the root by name
    /// and gives null when the first part is not the root's name or a step has no such child. An
    /// item serves as its own latest version, so an edit through that version changes the item in
    /// place, and Add returns an existing child of the same name instead of a second one.
    /// </summary>
    public interface IMasterItem
    {
        string Name { get; }
        string GetFieldValue(string name);
        IMasterVersion GetLatestVersion();
        SortedList<string, IMasterItem> GetChildrenSorted();
        /// <summary>Adds a child item (or returns the existing child of that name).</summary>
        IMasterItem Add(string name);
    }

    public interface IMasterVersion
    {
        string GetFieldValue(string name);
        void SetFieldValue(string name, string value);
    }

    public static class MasterFactory
    {
        private static readonly MasterItem root = Load();

        public static IMasterItem GetItem(string path)
        {
            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !string.Equals(parts[0], root.Name, StringComparison.OrdinalIgnoreCase))
                return null;
            MasterItem item = root;
            for (int i = 1; i < parts.Length && item != null; i++)
                item = item.Child(parts[i]);
            return item;
        }

        /// <summary>A client (back office) user.</summary>
        public static IMasterItem GetUser(string name)
        {
            return GetItem("/sitecore/Security/Sitecore/Users/" + name);
        }

        public static Publisher GetPublisher()
        {
            return new Publisher();
        }

        private static MasterItem Load()
        {
            XmlDocument document = new XmlDocument();
            using (var stream = typeof(MasterFactory).Assembly.GetManifestResourceStream("content.xml"))
                document.Load(stream);
            return Read(document.DocumentElement);
        }

        private static MasterItem Read(XmlElement element)
        {
            MasterItem item = new MasterItem(element.GetAttribute("name"));
            foreach (XmlElement child in element.SelectNodes("field"))
                item.SetFieldValue(child.GetAttribute("name"), child.InnerText);
            foreach (XmlElement child in element.SelectNodes("item"))
                item.Adopt(Read(child));
            return item;
        }
    }

    public class Publisher
    {
        /// <summary>This host has a single database, read and edited in place: nothing to copy.</summary>
        public void StartPublish(bool incremental, string name)
        {
        }
    }

    internal class MasterItem : IMasterItem, IMasterVersion
    {
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly SortedList<string, IMasterItem> children = new SortedList<string, IMasterItem>(StringComparer.OrdinalIgnoreCase);

        internal MasterItem(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string GetFieldValue(string name)
        {
            lock (fields)
            {
                string value;
                return fields.TryGetValue(name, out value) ? value : string.Empty;
            }
        }

        public void SetFieldValue(string name, string value)
        {
            lock (fields)
                fields[name] = value ?? string.Empty;
        }

        public IMasterVersion GetLatestVersion()
        {
            return this;
        }

        public SortedList<string, IMasterItem> GetChildrenSorted()
        {
            lock (children)
                return new SortedList<string, IMasterItem>(children, StringComparer.OrdinalIgnoreCase);
        }

        public IMasterItem Add(string name)
        {
            lock (children)
                return Child(name) ?? Adopt(new MasterItem(name));
        }

        internal MasterItem Adopt(MasterItem child)
        {
            lock (children)
                children[child.Name] = child;
            return child;
        }

        internal MasterItem Child(string name)
        {
            lock (children)
            {
                IMasterItem child;
                return children.TryGetValue(name, out child) ? (MasterItem)child : null;
            }
        }
    }
}
