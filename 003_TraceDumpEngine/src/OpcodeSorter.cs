/*
 * Orders address/instruction pairs by ascending key only and ignores the Instruction, for sorting
 * APIs that take an IComparer. Equal keys compare as 0.
 */
using System.Collections.Generic;

namespace TraceDumpEngine
{
    internal class OpcodeSorter : IComparer<KeyValuePair<uint,Instruction>>
    {
        #region IComparer<KeyValuePair<uint,Instruction>> Members

        int System.Collections.Generic.IComparer<System.Collections.Generic.KeyValuePair<uint, TraceDumpEngine.Instruction>>.Compare(System.Collections.Generic.KeyValuePair<uint, TraceDumpEngine.Instruction> x, System.Collections.Generic.KeyValuePair<uint, TraceDumpEngine.Instruction> y)
        {
            // Explicit comparisons avoid the uint wraparound that subtracting the keys would
            // cause, where 1 minus 2 is a huge positive value.
            if (x.Key < y.Key)
            {
                return -1;
            }
            else if (x.Key == y.Key)
            {
                return 0;
            }
            else
                return 1;
        }
        #endregion
    }
}
