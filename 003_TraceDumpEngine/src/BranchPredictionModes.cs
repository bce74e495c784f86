/*
 * Branch prediction modes; with NotApplicable, the reader skips prediction for that branch.
 */
namespace TraceDumpEngine
{
    public enum BranchPredictionModes
    {
        NotApplicable = 0,
        Dynamic = 1,
        staticAlways = 2,
        staticNever = 3,
    }
}
