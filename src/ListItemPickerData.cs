/*
 * Carries the settings a list item picker needs to find its source: the web and list IDs, the
 * internal name of the field to search and show, a multi-select flag and the locale for localized
 * strings. Every setter is private, so values are fixed by the constructor. ListItemPicker packs
 * these five values into its CustomProperty as Base64 binary, while the ISerializable pair here
 * stores them as named entries.
 */
using System;
using System.Runtime.Serialization;

namespace Examples.CAMLFilter
{
    /// <summary>
    /// Serializable class for keeping track of the part's configurations
    /// </summary>
    [Serializable]
    public class ListItemPickerData : ISerializable
    {
        public Guid WebID { get; private set; }
        public Guid ListID { get; private set; }
        public String FieldName { get; private set; }
        public bool IsMulti { get; private set; }
        public uint Locale { get; private set; }

        public ListItemPickerData(Guid webID, Guid listID, String fieldName, bool isMulti, uint locale)
        {
            this.WebID = webID;
            this.ListID = listID;
            this.FieldName = fieldName;
            this.IsMulti = isMulti;
            this.Locale = locale;
        }

        /// <summary>
        /// Each key read here must match the one GetObjectData writes, since GetValue throws when
        /// an entry is missing.
        /// </summary>
        protected ListItemPickerData(SerializationInfo info, StreamingContext context)
        {            
            WebID = (Guid)info.GetValue("_WebID", typeof(Guid));
            ListID = (Guid)info.GetValue("_ListID", typeof(Guid));
            FieldName = (String)info.GetValue("_FieldName", typeof(String));
            IsMulti = (bool)info.GetValue("_IsMulti", typeof(bool));
            Locale = (uint)info.GetValue("_Locale", typeof(uint));
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_WebID", this.WebID);
            info.AddValue("_ListID", this.ListID);
            info.AddValue("_FieldName", this.FieldName);
            info.AddValue("_IsMulti", this.IsMulti);
            info.AddValue("_Locale", this.Locale);
        }
    }
}
