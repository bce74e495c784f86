/*
 * Time-sink categories, from aggregate groupings down to individual cache, memory and
 * slow-instruction penalties; Count is one past the last category.
 */
namespace TraceDumpEngine
{
    public enum ETimeSinks
    {
        All = 0,
        AllExceptCachePenalties = 1,
        L2 = 2,
        L1d = 3,
        L1i = 4,
        EratD = 5,
        EratI = 6,
        LoadHitStore = 7,
        UncachedRead = 8,
        UncachedWrite = 9,
        BadWriteCombinedWrite = 10,
        Misaligned = 11,
        fcmpVcmp = 12,
        fdiv = 13,
        fsqrt = 14,
        idiv = 15,
        imul = 16,
        sraw = 17,
        mispredict = 18,
        Count = 19,
    }
}
