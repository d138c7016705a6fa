namespace Examples.CAMLFilter
{
    /// <summary>
    /// The connection point a CAMLFilter offers to its search form; the form reaches the filter
    /// itself, so the interface has no members.
    /// </summary>
    public interface ICAMLFilter
    {
    }
}
