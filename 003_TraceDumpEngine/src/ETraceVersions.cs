/*
 * Trace format versions; TraceReader rejects any version at or above Versions_Count.
 */
namespace TraceDumpEngine
{
    enum ETraceVersions
    {
        Versions_IBM = 0,
        Versions_CodeCache,
        Versions_MemProtections,
        Versions_Modules,
        Versions_Count,
    }
}
