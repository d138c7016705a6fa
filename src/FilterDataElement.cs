using System.Linq;

namespace Examples.CAMLFilter
{
    /// <summary>
    /// Allow template users to customize these available filter conditions
    /// </summary>
    public enum Condition
    {   
        /// <summary>
        /// Equal
        /// </summary>
        Eq = 1,
        /// <summary>
        /// Not equal
        /// </summary>
        Neq = 2,
        /// <summary>
        /// Greater than
        /// </summary>
        Gt = 3,
        /// <summary>
        /// Greater than or equal
        /// </summary>
        Geq = 4,
        /// <summary>
        /// Less than
        /// </summary>
        Lt = 5,
        /// <summary>
        /// Less than or equal
        /// </summary>
        Leq = 6,
        /// <summary>
        /// Is null
        /// </summary>
        IsNull = 7,
        /// <summary>
        /// Is not null
        /// </summary>
        IsNotNull = 8,
        /// <summary>
        /// Begins with
        /// </summary>
        BeginsWith = 9,
        /// <summary>
        /// Contains
        /// </summary>
        Contains = 10,
        /// <summary>
        /// In
        /// </summary>
        In = 11,
        /// <summary>
        /// Includes
        /// </summary>
        Includes = 12,
        /// <summary>
        /// Not Includes
        /// </summary>
        NotIncludes = 13,
        /// <summary>
        /// All Includes
        /// </summary>
        AllIncludes = 112,
        /// <summary>
        /// All Not Includes
        /// </summary>
        AllNotIncludes = 113,
        /// <summary>
        /// Between
        /// </summary>
        Between = 120,
        /// <summary>
        /// Not between
        /// </summary>
        NotBetween = 121,
        /// <summary>
        /// Raw CAML
        /// </summary>
        CAML = 200
    }

    /// <summary>
    /// Allow template users to customize filter value sources
    /// </summary>
    public enum ValueSource
    { 
        /// <summary>
        /// The value will be specified as an attribute of "Value" in the element
        /// </summary>
        Constant = 1,
        /// <summary>
        /// The value will come from an HTTP request parameter
        /// </summary>
        Request = 2,
        /// <summary>
        /// The value is a substring of an HTTP request parameter
        /// </summary>
        URL = 3,
        /// <summary>
        /// The value will come from an HTTP form parameter 
        /// </summary>
        Form = 4,
        /// <summary>
        /// The value will come from an HTTP cookie
        /// </summary>
        Cookie = 5
    }
}
