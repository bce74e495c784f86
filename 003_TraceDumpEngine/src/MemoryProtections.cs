/*
 * Page protection bits; the trace reader keeps only ranges carrying either bit.
 */
namespace TraceDumpEngine
{
    using System;

    [Flags]
    public enum MemoryProtections : uint
    {
        PAGE_NOCACHE = 0x200,
        PAGE_WRITECOMBINE = 0x400,
    }
}
