/*
 * Kinds of memory access; Count sizes the per-category access counter array.
 */
namespace TraceDumpEngine
{
    public enum MemoryAccessCategory
    {
        None = 0,
        Read = 1,
        Write = 2,
        Touch = 3,
        Flush = 4,
        Zero = 5,
        Count = 6,
    }
}
