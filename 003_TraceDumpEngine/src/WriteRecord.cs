using System;

namespace TraceDumpEngine
{
    /// <summary>
    /// Aggregation structure to help store information to determine whether a load hit store occurred
    /// </summary>
    internal class WriteRecord
    {
        /// <summary>
        /// Created a new write record.
        /// </summary>
        /// <param name="instructionCount">instruction count the instruction was executed at</param>
        /// <param name="instructionAddress">address of the instruction that did the write</param>
        /// <param name="dataAddress">data that was stored plus the way the D-cache saved it in</param>
        public WriteRecord(UInt32 instructionCount, UInt32 instructionAddress, UInt32 dataAddress)
        {
            InstructionsRead = instructionCount;
            InstAddress = instructionAddress;
            DataAddress = dataAddress;
        }

        /// <summary>
        /// Instruction count of when this record was recorded.
        /// </summary>
        public UInt32 InstructionsRead;

        /// <summary>
        /// IAR of instruction that wrote the data.
        /// </summary>
        public UInt32 InstAddress;

        /// <summary>
        /// Address where the data accessed by this record was written.
        /// </summary>
        public UInt32 DataAddress;
    }
}
