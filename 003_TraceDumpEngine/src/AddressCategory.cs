/*
 * Selects how much detail a native address description returns.
 */
namespace TraceDumpEngine
{
    public enum AddressCategory
    {
        AddressOnly = 0,
        Detailed = 1,
        SymbolOnly = 2,
    }
}
