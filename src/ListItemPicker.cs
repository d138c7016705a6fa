using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;


namespace Examples.CAMLFilter
{
    /// <summary>
    /// Entity editor that resolves typed-in text against one field of a configured list; settings
    /// come from CustomProperty and the web, list and field are resolved lazily on first use.
    /// </summary>
    class ListItemPicker : EntityEditorWithPicker
    {
        /// <summary>
        /// Several properties of the control are serialized into the
        /// control's CustomProperty field
        /// </summary>
        ListItemPickerData _pickerData = null;
        public ListItemPickerData PickerData
        {
            get
            {
                // The non-short-circuit & still yields the right result, since both operands are
                // plain booleans with no side effects. Once cached, later changes to
                // CustomProperty are not re-read.
                if (_pickerData == null & !String.IsNullOrEmpty(this.CustomProperty))
                {
                    // Layout must mirror the setter exactly: 16 bytes web GUID, 16 bytes list
                    // GUID, a presence flag then a length-prefixed string, a bool, and a 4-byte
                    // uint. A short or malformed value throws here.
                    var bytes = System.Convert.FromBase64String(this.CustomProperty);
                    using (var memoryStream = new MemoryStream(bytes))
                    using (var reader = new BinaryReader(memoryStream))
                    {
                        // desierialize the custom property into the PickerData class
                        _pickerData = new ListItemPickerData(
                            new Guid(reader.ReadBytes(16)),
                            new Guid(reader.ReadBytes(16)),
                            reader.ReadBoolean() ? reader.ReadString() : null,
                            reader.ReadBoolean(),
                            reader.ReadUInt32());
                    }
                }
                // Returns null when CustomProperty is empty, so members that dereference
                // PickerData throw on an unconfigured control.
                return _pickerData;
            }
            set
            {
                if (value != null)
                {
                    // The field is updated before serialization so the getter returns this
                    // instance without re-reading CustomProperty.
                    _pickerData = value;
                    // Serialize the value
                    using (MemoryStream memoryStream = new MemoryStream())
                    using (var writer = new BinaryWriter(memoryStream))
                    {
                        writer.Write(value.WebID.ToByteArray());
                        writer.Write(value.ListID.ToByteArray());
                        // A presence flag is written because BinaryWriter cannot write a null
                        // string; the reader checks this flag before calling ReadString.
                        writer.Write(value.FieldName != null);
                        if (value.FieldName != null)
                        {
                            writer.Write(value.FieldName);
                        }
                        writer.Write(value.IsMulti);
                        // Locale is written as a 4-byte uint, matching ReadUInt32 in the getter.
                        // Example with no field name: 16 + 16 + 1 + 1 + 4 = 38 bytes, which Base64
                        // encodes to 52 characters.
                        writer.Write(value.Locale);
                        writer.Flush();
                        this.CustomProperty = System.Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
                else
                {
                    this.CustomProperty = null;
                    _pickerData = null;
                }
            }
        }

        /// <summary>
        /// Lazily resolves the lookup field that we're going to search
        /// </summary>
        SPField _lookupField = null;
        public SPField LookupField
        {
            get
            {
                if (_lookupField == null)
                {
                    // Cached after the first lookup, so later changes to FieldName in PickerData
                    // are not seen by this instance.
                    _lookupField = this.List.Fields.GetFieldByInternalName(this.PickerData.FieldName);
                }
                return _lookupField;
            }
        }

        /// <summary>
        /// Lazily resolves the SPWeb instance that contains the source list
        /// </summary>
        SPWeb _web = null;
        public SPWeb Web
        {
            get
            {
                if (_web == null)
                {
                    var site = SPContext.Current.Site;
                    // OpenWeb returns a new SPWeb that this control owns, which is why Dispose
                    // releases _web.
                    _web = site.OpenWeb(this.PickerData.WebID);
                }
                return _web;
            }
        }

        /// <summary>
        /// Lazily resolves the source list
        /// </summary>
        SPList _list = null;
        public SPList List
        {
            get
            {
                if (_list == null)
                {
                    // Indexing the Lists collection by a GUID that is not present throws instead
                    // of returning null.
                    _list = this.Web.Lists[this.PickerData.ListID];
                }
                return _list;
            }
        }

        /// <summary>
        /// SharePoint calls this automatically when it wants to finalize the current picker control's contents
        /// </summary>
        /// <returns>
        /// False if there are currently unresolved entities 
        /// </returns>
        public bool ResolveAllEntities()
        {
            Boolean result = true;
            // Walks every entry; an entry that is not a PickerEntity counts as unresolved but is
            // left in place.
            for (int i = 0; i < Entities.Count; i++)
            {
                if (Entities[i] is PickerEntity)
                {
                    if (((PickerEntity)Entities[i]).IsResolved == false)
                    {
                        PickerEntity picker = ((PickerEntity)Entities[i]);
                        PickerEntity resolvedPicker = ValidateEntity(picker);
                        if (resolvedPicker.IsResolved)
                        {
                            // Replaces the entry in place so the collection keeps the resolved key
                            // and display text.
                            Entities[i] = resolvedPicker;
                        }
                        else
                        {
                            result = false;
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Overrides EntityEditorWithPicker's OnInit method.  This allows us to specify the picker dialog
        /// this control uses and to allow typed-in entries.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // call base class OnInit to preserve original behavior of control
            base.OnInit(e);
            // The dialog's constructor builds its own ListItemPicker, so the dialog reads its
            // settings from that editor instance.
            this.PickerDialogType = typeof(ListItemPickerDialog);
            this.AllowTypeIn = true;            
        }

        /// <summary>
        /// SharePoint calls this when it wants to try and resolve a picker entity
        /// </summary>
        /// <param name="needsValidation">the entity in question</param>
        /// <returns>the updated entity which should be resolved</returns>
        public override PickerEntity ValidateEntity(PickerEntity needsValidation)
        {
            if (needsValidation.IsResolved)
            {
                return needsValidation;
            }
            // If the user has directly input text into the entity box, search for that text now            
            if (!String.IsNullOrEmpty(needsValidation.Key))
            {                
                SPListItem item = null;
                // First, try to find an item by the exact ID.  We'll do this if the supplied Key is able to
                // be parsed into an integer 
                int id = -1;
                // Only positive integers are tried as item IDs; any other text falls through to
                // the text search.
                if (Int32.TryParse(needsValidation.Key, out id) && id > 0)
                {
                    item = null;
                    try
                    {
                        // GetItemById throws for an ID that does not exist, so failure here just
                        // moves on to the text search.
                        item = this.List.GetItemById(id);
                    }
                    catch(Exception)
                    {
                        // swallow exception here and continue searching...
                    }
                    if (item != null)
                    {
                        needsValidation = new PickerEntity();
                        needsValidation.Key = item.ID.ToString();
                        needsValidation.DisplayText = Convert.ToString(item[this.LookupField.Id]);
                        needsValidation.IsResolved = true;
                        return needsValidation;
                    }
                }
                // Next, try to use the supplied key to match against the lookup field's value
                SPQuery query = new SPQuery();
                // The key is XML-escaped so that characters like < or & in typed text cannot break
                // the CAML document.
                query.Query = String.Format(
                    "<Where><Contains><FieldRef Name='{0}'/><Value Type='{1}'>{2}</Value></Contains></Where>",
                    this.LookupField.InternalName, LookupField.Type, SecurityElement.Escape(needsValidation.Key));
                query.ViewAttributes = "Scope='Recursive'";
                // Five rows are enough to tell zero, one, or several matches apart; several
                // matches leave the entity unresolved with no description.
                query.RowLimit = 5;
                var items = this.List.GetItems(query);
                switch (items.Count)
                {
                    case 0:
                        // no items resolved -- leave the unresolved entity key in place and set the
                        // Description property of the PickerEntity to a message indicating to the user
                        // that no matches were found for the value that was entered
                        needsValidation.Description = SPUtility.GetLocalizedString("$Resources:PCNoMatches", "Examples.CAMLFilter", this.PickerData.Locale);
                        break;
                    case 1:
                        // Only one item's lookup value contains the search text.  We can treat that
                        // as a positive match of that item.
                        needsValidation = new PickerEntity();
                        needsValidation.Key = items[0].ID.ToString();
                        // The indexer returns null for an empty field value, in which case
                        // ToString throws.
                        needsValidation.DisplayText = items[0][this.LookupField.Id].ToString();
                        needsValidation.IsResolved = true;                        
                        return needsValidation;
                }
                
            }
            return needsValidation;
        }

        /// <summary>
        /// Overrides the core functionality of resolving unresolved entities.  
        /// </summary>
        /// <param name="unresolvedText">string of text that could not be resolved</param>
        /// <returns>array of entities that correspond to potential matches</returns>
        protected override PickerEntity[] ResolveErrorBySearch(string unresolvedText)
        {
            List<PickerEntity> ret = null;            
            // Search based on the input text.  This is the same CAML query as is issued by the
            // query control
            SPQuery query = new SPQuery();
            // Uses the same Contains filter as the dialog's query control, plus ordering by the
            // field, so both show matches in the same order.
            query.Query = String.Format(
                    @"<Where>
                    <Contains>
                        <FieldRef Name='{0}'/>
                        <Value Type='{1}'>{2}</Value>
                    </Contains>
                </Where>
                <OrderBy>
                    <FieldRef Name='{0}' Ascending='True' />
                </OrderBy>",
                    this.LookupField.InternalName, LookupField.Type, SecurityElement.Escape(unresolvedText));
            query.ViewAttributes = "Scope='Recursive'";
            // The query runs before the empty-text check, but results for empty text are discarded
            // and null is returned.
            var items = this.List.GetItems(query);
            // If there are results, populate the ret array now
            if (!String.IsNullOrEmpty(unresolvedText) && items.Count > 0)
            {
                ret = new List<PickerEntity>();
                foreach (SPListItem item in items)
                {
                    var pe = new PickerEntity();
                    pe.Key = item.ID.ToString();
                    pe.DisplayText = item[this.LookupField.Id].ToString();
                    pe.IsResolved = true;
                    ret.Add(pe);
                }
            }
            if (ret == null)
            {
                // Null signals no candidates instead of returning an empty array.
                return null;
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Overridden to dispose of any SPWeb object created through the Web property
        /// </summary>
        public override void Dispose()
        {
            // Only the SPWeb opened by OpenWeb is disposed; SPContext.Current.Site belongs to the
            // request and is left alone.
            if (_web != null)
            {
                _web.Dispose();
            }
            base.Dispose();
        }
    }
}
