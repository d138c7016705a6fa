using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.UI.WebControls.WebParts;

namespace Examples.CAMLFilter.Example
{
    /// <summary>
    /// The part of SharePoint's web part framework that Mono lacks: personalization kept as a
    /// serialized copy per part, and the editor zone's opening of a part's editors.
    /// </summary>
    public static class WebPartHost
    {
        private static readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();

        /// <summary>Stores a serialized copy of the part's personalizable properties.</summary>
        public static void Save(WebPart part)
        {
            Hashtable values = new Hashtable();
            foreach (PropertyInfo property in part.GetType().GetProperties())
            {
                if (property.IsDefined(typeof(PersonalizableAttribute), true)) values[property.Name] = property.GetValue(part, null);
            }
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, values);
                lock (saved) saved[part.ID] = stream.ToArray();
            }
        }

        /// <summary>Gives the part fresh objects made from its last saved copy, if any.</summary>
        public static void Load(WebPart part)
        {
            byte[] data;
            lock (saved)
            {
                if (!saved.TryGetValue(part.ID, out data)) return;
            }
            using (MemoryStream stream = new MemoryStream(data))
            {
                Hashtable values = (Hashtable)new BinaryFormatter().Deserialize(stream);
                foreach (DictionaryEntry value in values) part.GetType().GetProperty((string)value.Key).SetValue(part, value.Value, null);
            }
        }

        /// <summary>
        /// Does the editor zone's part: the part's editors, each set to edit it. Mono's WebPart does
        /// not declare CreateEditorParts, so the part's own method is called by name. Its EditorPart
        /// refuses to prerender without a zone, and reads nothing from it, so the part fills it.
        /// </summary>
        public static EditorPart[] OpenEditors(WebPart part)
        {
            EditorPartCollection parts = (EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null);
            EditorPart[] editors = new EditorPart[parts.Count];
            parts.CopyTo(editors, 0);
            foreach (EditorPart editor in editors)
            {
                typeof(EditorPart).GetField("webPartToEdit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(editor, part);
                typeof(EditorPart).GetField("zone", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(editor, part);
            }
            return editors;
        }
    }
}
