/*
 * Holds one filter definition (field, condition and value source) and turns it into a CAML query
 * fragment. The constructor fixes the settings each condition allows, for example forcing several
 * values for In and Between. ResolveFilterValue must run before FilterValue or Query are used. It
 * reads the raw value once from a constant, the request, the query string, the posted form or a
 * cookie, keeps request values in view state across postbacks, and splits the value into an array.
 * Query wraps each value in the CAML element for the condition, joining several with nested And or
 * Or through JoinQueries.
 */
using System;
using System.Web.UI;
using System.Web;
using System.Resources;
using System.Text;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Examples.CAMLFilter
{
    [Serializable]
    public class Filter
    {
        /// <summary>
        /// Separator used when a multi-value filter is given no delimiter.
        /// </summary>
        public const string DefaultDelimiter = ";";

        public string FieldName { get; private set;}
		public string FieldType { get; private set;}
        public Condition Condition { get; private set;}
        /// <summary>
        /// For a Constant source this is the value itself; for the other sources it is the name of
        /// the parameter, form field or cookie to read.
        /// </summary>
        public string Value { get; private set;}
        public ValueSource Source { get; private set; }
        public bool IsMulti { get; private set; }
        public string Delimiter { get; private set; }
        public bool AllowEmptyValue { get; private set; }
        public bool UseLookupId { get; private set; }
        public bool IncludeTimeValue { get; private set; }
        public string CAML { get; private set; }
        public bool IsActive { get; private set; }

		public Filter(string fieldName, string fieldType, Condition condition, string value, ValueSource source, bool isMulti, string delimiter, bool allowEmptyValue, bool useLookupId, bool includeTimeValue, bool isActive, string caml)
        {
            this.FieldName = fieldName;
            this.FieldType = fieldType;
            this.Condition = condition;
            this.Source = source;
            this.IsActive = isActive;
            // Each condition keeps only the settings it can use; the comparison conditions take
            // one value, with no splitting and no delimiter.
            switch (this.Condition)
            {
                case Condition.Gt:
                case Condition.Geq:
                case Condition.Lt:
                case Condition.Leq:
                    this.Value = value;
                    this.AllowEmptyValue = allowEmptyValue;
                    this.IsMulti = false;
                    this.Delimiter = null;
                    this.UseLookupId = useLookupId;
                    this.CAML = null;
                    break;
                // IsNull and IsNotNull need no operand: a constant gets an empty value and empty
                // values are allowed, so it resolves to [""] and Query still emits the element
                // instead of returning null.
                case Condition.IsNull:
                case Condition.IsNotNull:
                    this.Value = (this.Source == ValueSource.Constant) ? String.Empty : value;
                    this.AllowEmptyValue = true;
                    this.IsMulti = false;
                    this.Delimiter = null;
                    this.UseLookupId = false;
                    this.CAML = null;
                    break;
                case Condition.BeginsWith:
                case Condition.Contains:
                    this.Value = value;
                    this.AllowEmptyValue = allowEmptyValue;
                    this.IsMulti = isMulti;
                    this.Delimiter = delimiter;
                    this.UseLookupId = useLookupId;
                    this.CAML = null;
                    break;
                // Conditions over lists of values always split, never keep empty entries and
                // default the delimiter to ";".
                case Condition.In:
                case Condition.Between:
                case Condition.NotBetween:
                case Condition.AllIncludes:
                case Condition.AllNotIncludes:
                    this.Value = value;
                    this.AllowEmptyValue = false;
                    this.IsMulti = true;
                    this.Delimiter = String.IsNullOrEmpty(delimiter) ? DefaultDelimiter : delimiter;
                    this.UseLookupId = useLookupId;
                    this.CAML = null;
                    break;
                // The template given by the caller is kept for Query to fill with String.Format;
                // lookup IDs are not applied to it.
                case Condition.CAML:
                    this.Value = value;
                    this.AllowEmptyValue = allowEmptyValue;
                    this.IsMulti = isMulti;
                    this.Delimiter = delimiter;
                    this.UseLookupId = false;
                    this.CAML = caml; // FieldName, typeAsString, FilterValue[0..n]
                    break;
                default:
                    this.Value = value;
                    this.AllowEmptyValue = allowEmptyValue;
                    this.IsMulti = isMulti;
                    this.Delimiter = delimiter;
                    this.UseLookupId = useLookupId;
                    this.CAML = null;
                    break;
            }
		    // Time is included only for DateTime fields; for any other type includeTimeValue is
		    // ignored.
		    this.IncludeTimeValue = this.FieldType.Equals(SPFieldType.DateTime.ToString()) ? includeTimeValue : false;
		    // Recomputes the delimiter from the final IsMulti and overrides the switch:
		    // multi-value filters get the given delimiter or ";", single-value filters get null. A
		    // Contains filter with isMulti set and an empty delimiter therefore splits on ";".
		    this.Delimiter = IsMulti ? (String.IsNullOrEmpty(delimiter) ? DefaultDelimiter : delimiter) : null;
        }

#region Helpers
        /// <summary>
        /// Excluded from serialization, so a deserialized filter is unresolved again and must be
        /// resolved for the current request.
        /// </summary>
        [NonSerializedAttribute]
        private bool _Resolved = false;
        [NonSerializedAttribute]
        private string[] _resolvedValue;
        /// <summary>
        /// Null when no usable value was found, in which case Query returns null.
        /// </summary>
        public string[] FilterValue
        {
            get
            {
                if (!_Resolved)
                {
                    throw new Exception("ResolveValue should be called before using FilterValue");
                }
                return _resolvedValue;
            }
        }
        /// <summary>
        /// Runs once per instance: later calls return at once, even when the first call found
        /// nothing. Request, URL and Form sources need all three arguments and Cookie needs the
        /// request; a missing one throws.
        /// </summary>
        public void ResolveFilterValue(HttpRequest request, bool? isPostBack, System.Web.UI.StateBag viewState)
        {
            if (!_Resolved)
            {
                string resolvedValue = null;

                switch (this.Source)
                {
                    case ValueSource.Constant:
                        resolvedValue = this.Value;
                        break;
                    case ValueSource.Request:
                    case ValueSource.URL:
                    case ValueSource.Form:
                        if (request == null || isPostBack == null || viewState == null)
                        {
                            throw new Exception(String.Format("Invalid call ResolveFilterValue for value source '{0}'", Source.ToString()));
                        }
                        // View state key built from the field, parameter name, source and
                        // condition; filters equal in all four share one entry.
                        string key = Key;
                        // On a first request the stored value is dropped and the current one read:
                        // Request looks in Params (query string, form, cookies and server
                        // variables), URL only in QueryString and Form only in the posted form,
                        // and a found value is stored in view state. On postbacks only that stored
                        // copy is used, so parameters sent with a postback are not read.
                        if (isPostBack == false)
                        {
                            // First request
                            viewState.Remove(key);
                            resolvedValue = this.Source == ValueSource.Request ? 
                                HttpContext.Current.Request.Params[this.Value] : 
                                    (this.Source == ValueSource.URL ? HttpContext.Current.Request.QueryString[this.Value] : HttpContext.Current.Request.Form[this.Value]);
                            if (resolvedValue != null)
                            {
                                viewState[key] = resolvedValue;
                            }
                        }
                        else
                        {
                            // IsPostBack
                            resolvedValue = viewState[key] as string;
                        }
                        break;
                    case ValueSource.Cookie:
                        if (request == null)
                        {
                            throw new Exception(String.Format("Invalid call ResolveFilterValue for value source '{0}'", this.Source.ToString()));
                        }
                        // Reads the cookie named by Value from the current request; a missing
                        // cookie leaves the value null.
                        if (HttpContext.Current.Request.Cookies[this.Value] != null)
                        {
                            resolvedValue = HttpContext.Current.Request.Cookies[this.Value].Value;
                        }
                        break;
                    default:
                        throw new Exception(String.Format("Not supported value source '{0}'", this.Source.ToString()));
                }
                if (resolvedValue != null)
                {
                    if (this.IsMulti)
                    {
                        // For example, "a;;b" with delimiter ";" gives ["a", "b"] when empty
                        // values are disallowed and ["a", "", "b"] when they are allowed.
                        this._resolvedValue = resolvedValue.Split(new string[] { this.Delimiter }, this.AllowEmptyValue ? StringSplitOptions.None : StringSplitOptions.RemoveEmptyEntries);
                        // A value made only of delimiters, such as ";;", leaves no entries and
                        // counts as no value.
                        if (_resolvedValue.Length == 0 && !this.AllowEmptyValue)
                        {
                            _resolvedValue = null;
                        }
                    }
                    else
                    {
                        // A single empty string counts as a value only when AllowEmptyValue is
                        // set; otherwise FilterValue stays null.
                        if (!String.IsNullOrEmpty(resolvedValue) || this.AllowEmptyValue)
                        {
                            _resolvedValue = new string[] { resolvedValue };
                        }
                    }
                }
                _Resolved = true;
            }
        }

        /// <summary>
        /// Returns null when no value was resolved and otherwise one CAML condition; it throws when
        /// ResolveFilterValue has not run, for an odd number of Between or NotBetween values, and
        /// for unknown conditions.
        /// </summary>
        public string Query()
        {

            if (FilterValue == null)
            {
                return null;
            }
            // Supported custom types are written with the type name mapped in
            // CustomFieldTypes.SupportedTypes.
            string sptype = CustomFieldTypes.SupportedTypes.ContainsKey(this.FieldType) ? (string)CustomFieldTypes.SupportedTypes[this.FieldType] : this.FieldType;
            List<string> queries = new List<string>() ;
            string fieldRef = String.Format("<FieldRef Name='{0}'{1}/>", FieldName, UseLookupId ? " LookupId='TRUE' " : "");
			// Only the opening Value tag; each case adds the encoded value and the closing tag.
			string strValue = String.Format("<Value Type='{0}'{1}>", sptype, IncludeTimeValue ? " IncludeTimeValue='TRUE' " : "");
            switch (this.Condition)
            {
                case Condition.Eq:
                    foreach (string s in FilterValue)
                    {
                        queries.Add(String.Format("<Eq>{0}{1}{2}</Value></Eq>", fieldRef, strValue, XmlEncodeValue(s)));
                    }
                    // Eq values are ORed, so a match on any value is enough, while the Neq values
                    // below are ANDed, so the field must differ from all of them.
                    return JoinQueries(queries, "Or");
                case Condition.Neq:
                    foreach (string s in FilterValue)
                    {
                        queries.Add(String.Format("<Neq>{0}{1}{2}</Value></Neq>", fieldRef, strValue, XmlEncodeValue(s)));
                    }
                    return JoinQueries(queries, "And");
                case Condition.Gt:
                    // The comparisons use only the first value.
                    return String.Format("<Gt>{0}{1}{2}</Value></Gt>", fieldRef, strValue, XmlEncodeValue(FilterValue[0]));
                case Condition.Geq:
                    return String.Format("<Geq>{0}{1}{2}</Value></Geq>", fieldRef, strValue, XmlEncodeValue(FilterValue[0]));
                case Condition.Lt:
                    return String.Format("<Lt>{0}{1}{2}</Value></Lt>", fieldRef, strValue, XmlEncodeValue(FilterValue[0]));
                case Condition.Leq:
                    return String.Format("<Leq>{0}{1}{2}</Value></Leq>", fieldRef, strValue, XmlEncodeValue(FilterValue[0]));
                case Condition.IsNull:
                    return String.Format("<IsNull>{0}</IsNull>", fieldRef);
                case Condition.IsNotNull:
                    return String.Format("<IsNotNull>{0}</IsNotNull>", fieldRef);
                case Condition.BeginsWith:
                    foreach (string s in FilterValue)
                    {
                        queries.Add(String.Format("<BeginsWith>{0}{1}{2}</Value></BeginsWith>", fieldRef, strValue, XmlEncodeValue(s)));
                    }
                    return JoinQueries(queries, "Or");
                case Condition.Contains:
                    foreach (string s in FilterValue)
                    {
                        queries.Add(String.Format("<Contains>{0}{1}{2}</Value></Contains>", fieldRef, strValue, XmlEncodeValue(s)));
                    }
                    return JoinQueries(queries, "Or");
                case Condition.In:
                    foreach (string s in FilterValue)
                    {
                        queries.Add(String.Format("{0}{1}</Value>", strValue, XmlEncodeValue(s)));
                    }
                    // In lists every value inside one Values element instead of joining separate
                    // conditions.
                    return String.Format("<In>{0}<Values>{1}</Values></In>", fieldRef, string.Join("", queries.ToArray()));
                case Condition.Includes:
                    foreach (string s in FilterValue)
                    {
                        queries.Add(String.Format("<Includes>{0}{1}{2}</Value></Includes>", fieldRef, strValue, XmlEncodeValue(s)));
                    }
                    return JoinQueries(queries, "Or");
                case Condition.NotIncludes:
                    foreach (string s in FilterValue)
                    {
                        queries.Add(String.Format("<NotIncludes>{0}{1}{2}</Value></NotIncludes>", fieldRef, strValue, XmlEncodeValue(s)));
                    }
                    // NotIncludes joins its values with Or, whereas AllNotIncludes joins the same
                    // elements with And.
                    return JoinQueries(queries, "Or");
                case Condition.Between:
                    // Value = SP0203 To SP0401 Or SP0403 To SP0404

                    if (FilterValue.Length % 2 != 0) throw new Exception(String.Format("Condition '{0}' requires even number of parameters", Condition.ToString()));
                    // Values are read in pairs as lower and upper bounds: ["1", "5", "10", "20"]
                    // gives (>= 1 and <= 5) or (>= 10 and <= 20).
                    for (int i=0;i<FilterValue.Length;i+=2)
                    {
                        queries.Add(String.Format("<And><Geq>{0}{1}{2}</Value></Geq><Leq>{0}{1}{3}</Value></Leq></And>", fieldRef, strValue, XmlEncodeValue(FilterValue[i]), XmlEncodeValue(FilterValue[i + 1])));
                    }
                    return JoinQueries(queries, "Or");
                case Condition.NotBetween:
                    if (FilterValue.Length % 2 != 0) throw new Exception(String.Format("Condition '{0}' requires even number of parameters", Condition.ToString()));
                    for (int i = 0; i < FilterValue.Length; i += 2)
                    {
                        // Each pair excludes its range as (below lower or above upper), and the
                        // pairs are ANDed, so the field must lie outside every range.
                        queries.Add(String.Format("<Or><Lt>{0}{1}{2}</Value></Lt><Gt>{0}{1}{3}</Value></Gt></Or>", fieldRef, strValue, XmlEncodeValue(FilterValue[i]), XmlEncodeValue(FilterValue[i + 1])));
                    }
                    return JoinQueries(queries, "And");
                case Condition.AllIncludes:
                    foreach (string s in FilterValue)
                    {
                        queries.Add(String.Format("<Includes>{0}{1}{2}</Value></Includes>", fieldRef, strValue, XmlEncodeValue(s)));
                    }
                    return JoinQueries(queries, "And");
                case Condition.AllNotIncludes:
                    foreach (string s in FilterValue)
                    {
                        queries.Add(String.Format("<NotIncludes>{0}{1}{2}</Value></NotIncludes>", fieldRef, strValue, XmlEncodeValue(s)));
                    }
                    return JoinQueries(queries, "And");
                case Condition.CAML:
                    // Only the values are XML-encoded; the field name and mapped type go into the
                    // template as they are, and a template with more placeholders than arguments
                    // makes String.Format throw.
                    List<string> strlist = new List<string>() { FieldName, sptype };
                    strlist.AddRange(Array.ConvertAll(FilterValue, new Converter<string, string>(XmlEncodeValue)));
				    return string.Format(CAML, strlist.ToArray());
                default:
                    throw new Exception(String.Format("Not supported condition '{0}'", Condition.ToString()));
            }
        }

        /// <summary>
        /// Ampersands are replaced first so that the entities made by the later replacements are
        /// not escaped again: "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b".
        /// </summary>
        private static string XmlEncodeValue(string str)
        {
            string result = str;
            result = result.Replace("&", "&amp;");
            result = result.Replace(">", "&gt;");
            result = result.Replace("<", "&lt;");
            result = result.Replace("\"", "&quot;");
            result = result.Replace("\'", "&apos;");
            return result;
        }

        /// <summary>
        /// Nests the fragments in pairs, since CAML And and Or take two operands: [A, B, C] with
        /// "Or" gives &lt;Or&gt;&lt;Or&gt;AB&lt;/Or&gt;C&lt;/Or&gt;. A single fragment is returned
        /// as it is, and an empty list gives "".
        /// </summary>
        public static string JoinQueries(List<string> queries, string condition)
        {
            StringBuilder sb = new StringBuilder();
            string prependStr = String.Format("<{0}>", condition);
            string appendStr = String.Format("</{0}>", condition);
            foreach (string q in queries)
            {
                if (sb.Length == 0)
                {
                    sb.Append(q);
                }
                else
                {
                    sb.Insert(0, prependStr);
                    sb.Append(q);
                    sb.Append(appendStr);
                }
            }
            return sb.ToString();
        }

        public string Info()
        {
            // Readable description: the field, the condition, the resolved values joined by the
            // delimiter (or <NULL> or <UNRESOLVED>), the source and, for non-constant sources, the
            // parameter name and a Multi flag.
            return String.Format("'{0}' {1} {2} ({3}{4})",
                FieldName, Condition.ToString(),
                _Resolved ? (FilterValue == null ? "<NULL>" : "'" + String.Join(Delimiter, FilterValue) + "'") : "<UNRESOLVED>",
                Source, Source == ValueSource.Constant ? (IsMulti ? ", Multi" : "") : String.Format(":{0}{1}", Value, IsMulti ? ", Multi" : ""));
        }

        public string Title
        {
            get
            {
                return (String.Format("{0} {1} {2}{3}", FieldName, Condition, Source, Source != ValueSource.Constant ? ":" + Value : ""));
            }
        }


        private string Key
        {
            get
            {
                return String.Format("CAMLFilter_{0}_{1}_{2}_{3}", FieldName, Value, (int)Source, (int)Condition);
            }
        }
#endregion Helpers

        /// <summary>
        /// Gives the type name to store for a field. A field of type Invalid whose type name is not
        /// in SupportedTypes gets its definition's base rendering type, or null when FromBaseType
        /// is set; every other field keeps TypeAsString.
        /// </summary>
        public static string GetFieldType(SPField field)
        {
            return (field.Type.Equals(SPFieldType.Invalid) && !CustomFieldTypes.SupportedTypes.ContainsKey(field.TypeAsString)) 
            ? (field.FromBaseType ? 
                null
                : field.FieldTypeDefinition.BaseRenderingTypeName) 
            : field.TypeAsString;
        }

    }
}
