// A stand-in for the SharePoint host, not the real product: lists, fields and items held in
// memory; GetItems evaluates the CAML of an SPQuery over them (see SPQueryEvaluator).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Only some of SharePoint's field types are declared here. The numbers that are kept match
    /// SharePoint's, and the ones between them, such as URL and Calculated, are left out.
    /// </summary>
    public enum SPFieldType
    {
        Invalid = 0,
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9,
        Currency = 10,
        MultiChoice = 15,
        User = 20
    }

    public class SPFieldTypeDefinition
    {
        public string BaseRenderingTypeName { get; set; }
    }

    public class SPField
    {
        /// <summary>
        /// SharePoint's SPField constructors take the field collection and a type name. This stub's
        /// constructor takes the internal name, title and type, and gives each field a new random
        /// Id.
        /// </summary>
        public SPField(string internalName, string title, SPFieldType type)
        {
            Id = Guid.NewGuid();
            InternalName = internalName;
            Title = title;
            Type = type;
            TypeAsString = type.ToString();
        }

        public Guid Id { get; private set; }
        public string InternalName { get; private set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public SPFieldType Type { get; private set; }
        /// <summary>The type name; a custom field type sets its own with Type Invalid.</summary>
        public string TypeAsString { get; set; }
        public bool FromBaseType { get; set; }
        public SPFieldTypeDefinition FieldTypeDefinition { get; set; }
        public SPList ParentList { get; internal set; }
    }

    public class SPFieldMultiChoice : SPField
    {
        public SPFieldMultiChoice(string internalName, string title, SPFieldType type, params string[] choices)
            : base(internalName, title, type)
        {
            Choices = new StringCollection();
            Choices.AddRange(choices);
        }

        public StringCollection Choices { get; private set; }
    }

    public class SPFieldChoice : SPFieldMultiChoice
    {
        public SPFieldChoice(string internalName, string title, params string[] choices)
            : base(internalName, title, SPFieldType.Choice, choices) { }
    }

    /// <summary>A Lookup or User field; its item values are SPFieldLookupValue (or a list of them).</summary>
    public class SPFieldLookup : SPField
    {
        public SPFieldLookup(string internalName, string title, SPFieldType type, SPList lookupList, string lookupField)
            : base(internalName, title, type)
        {
            if (lookupList != null)
            {
                LookupWebId = lookupList.ParentWeb.ID;
                LookupList = lookupList.ID.ToString("B");
            }
            LookupField = lookupField;
        }

        public Guid LookupWebId { get; private set; }
        public string LookupList { get; private set; }
        public string LookupField { get; private set; }
    }

    public class SPFieldLookupValue
    {
        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            LookupId = lookupId;
            LookupValue = lookupValue;
        }

        public int LookupId { get; private set; }
        public string LookupValue { get; private set; }

        public override string ToString()
        {
            return LookupId + ";#" + LookupValue;
        }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly List<SPField> fields = new List<SPField>();

        internal SPFieldCollection(SPList list)
        {
            this.list = list;
        }

        /// <summary>
        /// SharePoint's SPFieldCollection.Add returns the new field's internal name as a string.
        /// This stub returns the field itself.
        /// </summary>
        public SPField Add(SPField field)
        {
            field.ParentList = list;
            fields.Add(field);
            return field;
        }

        public SPField GetFieldByInternalName(string internalName)
        {
            SPField field = fields.Find(f => f.InternalName == internalName);
            if (field == null) throw new ArgumentException("Field not found: " + internalName);
            return field;
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = fields.Find(f => f.Id == id);
                if (field == null) throw new ArgumentException("Field not found: " + id);
                return field;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return fields.GetEnumerator();
        }
    }

    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb web;
        private readonly List<SPList> lists = new List<SPList>();

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        /// <summary>
        /// SharePoint's SPListCollection.Add also takes a description and a template and returns
        /// the new list's Guid. This stub takes only a title and returns the list.
        /// </summary>
        public SPList Add(string title)
        {
            SPList list = new SPList(web, title);
            lists.Add(list);
            return list;
        }

        public SPList this[Guid id]
        {
            get
            {
                SPList list = lists.Find(l => l.ID == id);
                if (list == null) throw new SPException("List does not exist: " + id);
                return list;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return lists.GetEnumerator();
        }
    }

    public class SPList
    {
        private readonly List<SPListItem> items = new List<SPListItem>();

        internal SPList(SPWeb web, string title)
        {
            ID = Guid.NewGuid();
            ParentWeb = web;
            Title = title;
            Fields = new SPFieldCollection(this);
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFieldCollection Fields { get; private set; }

        public SPListItem AddItem()
        {
            // Unlike SharePoint, where a new item is saved and gets its ID only when Update is
            // called, here the item is stored at once and numbered from the last item: 1 for an
            // empty list, then 2, 3 and so on. Values set through the indexer also take effect
            // immediately, without Update.
            SPListItem item = new SPListItem(this, items.Count == 0 ? 1 : items[items.Count - 1].ID + 1);
            items.Add(item);
            return item;
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = items.Find(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist: " + id);
            return item;
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            return new SPListItemCollection(SPQueryEvaluator.Run(this, items, query));
        }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal SPListItem(SPList list, int id)
        {
            ParentList = list;
            ID = id;
        }

        public int ID { get; private set; }
        public SPList ParentList { get; private set; }

        /// <summary>The value of the field with this internal name or title.</summary>
        public object this[string fieldName]
        {
            get
            {
                object value;
                return values.TryGetValue(FieldOf(fieldName).InternalName, out value) ? value : null;
            }
            set { values[FieldOf(fieldName).InternalName] = value; }
        }

        public object this[Guid fieldId]
        {
            get { return this[ParentList.Fields[fieldId].InternalName]; }
            set { this[ParentList.Fields[fieldId].InternalName] = value; }
        }

        private SPField FieldOf(string name)
        {
            foreach (SPField field in ParentList.Fields)
            {
                if (field.InternalName == name || field.Title == name) return field;
            }
            throw new ArgumentException("Field not found: " + name);
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly List<SPListItem> items;

        internal SPListItemCollection(List<SPListItem> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public SPListItem this[int index]
        {
            get { return items[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }
        public string ViewAttributes { get; set; }
        public uint RowLimit { get; set; }
    }
}
