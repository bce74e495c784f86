/*
 * Instruction categories, mostly single opcodes; TraceReader gives branch extra handling for
 * targets, prediction and call tracking, and Count is one past the last value.
 */
namespace TraceDumpEngine
{
    public enum InstructionCategory
    {
        Unknown = 0,
        nop = 1,
        lfs = 2,
        stfs = 3,
        lfd = 4,
        stfd = 5,
        lwz = 6,
        stw = 7,
        add = 8,
        addi = 9,
        addis = 10,
        li = 11,
        lis = 12,
        branch = 13,
        fcmp = 14,
        fdiv = 15,
        fsqrt = 16,
        idiv = 17,
        imul = 18,
        sraw = 19,
        sc = 20,
        Count = 21,
    }
}
