using System.Globalization;

namespace Examples.CAMLFilter
{
    /// <summary>
    /// The language of localized strings: converts to the LCID of the current UI culture.
    /// </summary>
    public class Locale
    {
        public static implicit operator uint(Locale locale)
        {
            return (uint)CultureInfo.CurrentUICulture.LCID;
        }
    }
}
