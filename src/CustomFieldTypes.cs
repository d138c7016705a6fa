using System.Collections;

namespace Examples.CAMLFilter
{
    /// <summary>
    /// Custom field type names that filters support, each mapped to the base type name used in
    /// the query's Value element.
    /// </summary>
    public static class CustomFieldTypes
    {
        public static Hashtable SupportedTypes = new Hashtable();
    }
}
