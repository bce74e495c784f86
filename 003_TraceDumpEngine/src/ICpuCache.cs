/*
 * Read-only counters a cache simulation exposes: loads, hits, and misses split by data,
 * instruction, read and write, plus evictions, write-backs, line size and lines referenced.
 */
namespace TraceDumpEngine
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;

    public interface ICpuCache
    {
        uint NumCacheMisses { get; }
        uint NumCacheLoads { get; }
        uint NumDataMisses { get; }
        uint NumInstrMisses { get; }
        uint NumReadMisses { get; }
        uint NumWriteMisses { get; }
        uint NumCacheHits { get; }
        uint NumCacheEvictions { get; }
        uint NumWriteBacks { get; }
        uint LineSize { get; }
        int NumLinesReferenced { get; }
    }
}
