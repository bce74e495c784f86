/*
 * Models branch prediction over a trace and reports, for each branch, whether the prediction
 * matched the real outcome. Static modes always guess taken or always guess not taken. The dynamic
 * mode keeps 2-bit saturating counters indexed by the last six outcomes combined with the branch
 * address. Each call both predicts and trains, so calls must follow trace order.
 */
using System;

namespace TraceDumpEngine
{
    class BranchPredictor
    {
        /// <summary>
        /// Outcomes of the last six branches, newest in bit 0; updated in every mode, including the
        /// static ones.
        /// </summary>
        private int _GlobalHistory;

        private const int numEntries = 4096;
        private const int maxValue = 3;

        private const int globalMask = 0x3F;//; Bits 11-6 in branch address, shifted down by 2 places.
        private const int globalMultiply = (1 << 6);
        private const int instructionSize = 4;

        private readonly byte[] _PredictArray = new byte[numEntries];

        public BranchPredictor()
        {
            for (int i = 0; i < numEntries; i++)
            {
                // 4 lies outside the counter range 0..3 and marks an entry that has never been
                // used.
                _PredictArray[i] = 4;
            }
        }

        internal bool PredictAndUpdateBranch(UInt32 branchAddress, bool taken, BranchPredictionModes predictMode)
        {
            bool predict;
            if (predictMode == BranchPredictionModes.staticAlways)
            {
                predict = true;
            }
            else if (predictMode == BranchPredictionModes.staticNever)
            {
                predict = false;
            }
            else
            {
                // History moves up six bits and the word index of the address fills the low bits;
                // e.g. history 3 and address 0x1008 give 192 + 1026 = 1218.
                int index = ((_GlobalHistory * globalMultiply) + (int)branchAddress / instructionSize) &
                            0x0fff;
                byte prediction = _PredictArray[index];

                predict = (prediction > 1);
                // A first use counts as a correct prediction and seeds a weak counter: 2 if taken,
                // 1 if not.
                if (prediction == 4)
                {
                    predict = taken;
                    prediction = 1;
                    if (taken)
                    {
                        prediction++;
                    }
                }
                else
                {
                    if (taken)
                    {
                        if (prediction < maxValue)
                        {
                            prediction++;
                        }
                    }
                    else
                    {
                        if (prediction > 0)
                        {
                            prediction--;
                        }
                    }
                }
                _PredictArray[index] = prediction;
            }

            _GlobalHistory = ((_GlobalHistory << 1) + (taken ? 1 : 0)) & globalMask;

            return (predict == taken);
        }
    }
}
