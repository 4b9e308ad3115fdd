// Stand-in for the maker's Misc library, which no registry serves: only the members this project calls.
namespace Misc
{
    /// <summary>
    /// A range of positions, from Begin to End.
    /// </summary>
    public class Range
    {
        public int Begin { get; set; }
        public int End { get; set; }
    }
}
