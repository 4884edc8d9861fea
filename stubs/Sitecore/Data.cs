// Stand-in for the CMS host's content API of the SecurityModel generation (part 002): databases of items in
// a tree, items with templates and fields, editing, and the field collection. Everything lives in memory;
// Factory loads it from the plain XML content files (see Context.cs and content.xml).
// Paths and names are matched without regard to case, as the host does.
using System;
using System.Collections.Generic;
using Sitecore.Collections;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;

namespace Sitecore.Data
{
    public class Database
    {
        private readonly Dictionary<ID, Item> byId = new Dictionary<ID, Item>();

        public Database(string name)
        {
            this.Name = name;
            this.Items = new DatabaseItems(this);
            this.Templates = new DatabaseTemplates();
        }

        public string Name { get; private set; }

        public DatabaseItems Items { get; private set; }

        public DatabaseTemplates Templates { get; private set; }

        internal Item Root { get; set; }

        internal void Register(Item item)
        {
            this.byId[item.ID] = item;
        }

        internal void Unregister(Item item)
        {
            this.byId.Remove(item.ID);
        }

        internal Item Find(ID id)
        {
            Item item;
            return id != null && this.byId.TryGetValue(id, out item) ? item : null;
        }
    }

    /// <summary>The items of a database by path ("/sitecore/users/x") or by ID; null when absent.</summary>
    public class DatabaseItems
    {
        private readonly Database database;

        internal DatabaseItems(Database database)
        {
            this.database = database;
        }

        /// <summary>
        /// A string holding an ID such as "{...}" gives null in this stub, because each part is
        /// looked up only as a child name; the host's item lookup also accepts an ID written as a
        /// string.
        /// </summary>
        public Item this[string path]
        {
            get
            {
                Item item = null;
                foreach (string name in (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    item = item == null ? (this.database.Root != null && Same(this.database.Root.Name, name) ? this.database.Root : null) : item.GetChild(name);
                    if (item == null)
                    {
                        return null;
                    }
                }
                return item;
            }
        }

        public Item this[ID id]
        {
            get { return this.database.Find(id); }
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The templates items are made from; one table serves every database.</summary>
    public class DatabaseTemplates
    {
        internal static readonly Dictionary<ID, TemplateItem> All = new Dictionary<ID, TemplateItem>();

        public TemplateItem this[ID id]
        {
            get
            {
                TemplateItem template;
                return id != null && All.TryGetValue(id, out template) ? template : null;
            }
        }
    }
}

namespace Sitecore.Data.Items
{
    public class Item
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Item> children = new List<Item>();
        private FieldCollection fields;

        internal Item(Database database, ID id, string name, TemplateItem template, Item parent)
        {
            this.Database = database;
            this.ID = id;
            this.Name = name;
            this.Template = template;
            this.Parent = parent;
            this.Editing = new ItemEditing(this);
            if (parent != null)
            {
                parent.children.Add(this);
            }
            database.Register(this);
        }

        public Database Database { get; private set; }

        public ID ID { get; private set; }

        public string Name { get; private set; }

        public Item Parent { get; private set; }

        public TemplateItem Template { get; private set; }

        public ItemEditing Editing { get; private set; }

        internal bool IsEditing { get; set; }

        public FieldCollection Fields
        {
            get { return this.fields ?? (this.fields = new FieldCollection(this)); }
        }

        internal IEnumerable<Item> Children
        {
            get { return this.children; }
        }

        public Item Add(string name, TemplateItem template)
        {
            return new Item(this.Database, ID.NewID, name, template, this);
        }

        public void Delete()
        {
            foreach (Item child in this.children.ToArray())
            {
                child.Delete();
            }
            if (this.Parent != null)
            {
                this.Parent.children.Remove(this);
            }
            this.Database.Unregister(this);
        }

        public void BeginEdit()
        {
            this.IsEditing = true;
        }

        /// <summary>
        /// EndEdit only clears the flag here: values set while editing are stored at once and
        /// cannot be cancelled, unlike the host, where edits are kept only when EndEdit saves them.
        /// </summary>
        public void EndEdit()
        {
            this.IsEditing = false;
        }

        internal Item GetChild(string name)
        {
            return this.children.Find(child => DatabaseItems.Same(child.Name, name));
        }

        internal bool HasValue(string fieldName)
        {
            return this.values.ContainsKey(fieldName);
        }

        internal string GetValue(string fieldName)
        {
            string value;
            return this.values.TryGetValue(fieldName, out value) ? value : string.Empty;
        }

        /// <summary>Field values change only between BeginEdit and EndEdit, as in the host.</summary>
        internal void SetValue(string fieldName, string value)
        {
            if (!this.IsEditing)
            {
                throw new InvalidOperationException("The item " + this.Name + " is not in editing mode.");
            }
            this.values[fieldName] = value ?? string.Empty;
        }

        /// <summary>Sets a value while loading content, outside editing.</summary>
        internal void LoadValue(string fieldName, string value)
        {
            this.values[fieldName] = value;
        }
    }

    public class ItemEditing
    {
        private readonly Item item;

        internal ItemEditing(Item item)
        {
            this.item = item;
        }

        public void BeginEdit()
        {
            this.item.BeginEdit();
        }

        public void EndEdit()
        {
            this.item.EndEdit();
        }
    }

    public class EditContext : IDisposable
    {
        private readonly Item item;

        public EditContext(Item item)
        {
            this.item = item;
            item.BeginEdit();
        }

        public void Dispose()
        {
            this.item.EndEdit();
        }
    }

    public class TemplateItem
    {
        public TemplateItem(ID id, string name, TemplateFieldItem[] fields)
        {
            this.ID = id;
            this.Name = name;
            this.Fields = fields;
        }

        public ID ID { get; private set; }

        public string Name { get; private set; }

        public TemplateFieldItem[] Fields { get; private set; }

        internal TemplateFieldItem GetField(string name)
        {
            return Array.Find(this.Fields, field => DatabaseItems.Same(field.Name, name));
        }
    }

    public class TemplateFieldItem
    {
        public TemplateFieldItem(string name, TemplateSectionItem section)
        {
            this.Name = name;
            this.Section = section;
        }

        public string Name { get; private set; }

        public TemplateSectionItem Section { get; private set; }
    }

    public class TemplateSectionItem
    {
        public TemplateSectionItem(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    public static class ItemUtil
    {
        /// <summary>
        /// This stub uses a fixed set of characters, unlike the host, which takes its invalid name
        /// characters and a name pattern from its settings.
        /// </summary>
        private static readonly char[] InvalidCharacters = @"\/:?""<>|[]*".ToCharArray();

        /// <summary>A name is valid when it is not blank, has no outer spaces and none of \/:?"&lt;&gt;|[]*.</summary>
        public static bool IsItemNameValid(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Trim() == name && name.IndexOfAny(InvalidCharacters) < 0;
        }
    }
}

namespace Sitecore.Data.Fields
{
    public class Field
    {
        private readonly Item item;

        internal Field(Item item, string name, string section)
        {
            this.item = item;
            this.Name = name;
            this.Section = section;
        }

        public string Name { get; private set; }

        /// <summary>Name of the template section the field belongs to.</summary>
        public string Section { get; private set; }

        public string Value
        {
            get { return this.item.GetValue(this.Name); }
            set { this.item.SetValue(this.Name, value); }
        }
    }
}

namespace Sitecore.Collections
{
    /// <summary>
    /// The fields of an item: by name, any field of its template or with a value (null otherwise);
    /// by index and Count, the fields read so far (those with a value, plus all template fields after ReadAll).
    /// </summary>
    public class FieldCollection
    {
        private readonly Item item;
        private readonly List<Field> read = new List<Field>();

        internal FieldCollection(Item item)
        {
            this.item = item;
            if (item.Template != null)
            {
                foreach (TemplateFieldItem field in item.Template.Fields)
                {
                    if (item.HasValue(field.Name))
                    {
                        this.read.Add(new Field(item, field.Name, field.Section.Name));
                    }
                }
            }
        }

        public Field this[string name]
        {
            get
            {
                Field field = this.read.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                {
                    TemplateFieldItem templateField = this.item.Template == null ? null : this.item.Template.GetField(name);
                    if (templateField != null)
                    {
                        field = new Field(this.item, templateField.Name, templateField.Section.Name);
                        this.read.Add(field);
                    }
                }
                return field;
            }
        }

        public Field this[int index]
        {
            get { return this.read[index]; }
        }

        public int Count
        {
            get { return this.read.Count; }
        }

        public void ReadAll()
        {
            if (this.item.Template != null)
            {
                foreach (TemplateFieldItem field in this.item.Template.Fields)
                {
                    Field unused = this[field.Name];
                }
            }
        }
    }
}
