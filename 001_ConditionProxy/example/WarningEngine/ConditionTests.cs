using ConditionProxy;

// The example's condition-test assembly: Gateway creates these classes by name as WarningEngine.<type>.
namespace WarningEngine
{
	// Sets param[0] to 1 when param[1] is above param[2], else to 0.
	public class AboveThreshold : IConditionTest
	{
		public unsafe void ConditionTest( int valueCount, float* param )
		{
			param[ 0 ] = param[ 1 ] > param[ 2 ] ? 1 : 0;
		}
	}

	// Writes into param[0] how many of the valueCount values after it are above Limit.
	public class CountOverLimit : IConditionTest
	{
		public const float Limit = 1.0f;

		public unsafe void ConditionTest( int valueCount, float* param )
		{
			int count = 0;
			for ( int i = 1; i <= valueCount; i++ )
			{
				if ( param[ i ] > Limit )
				{
					count++;
				}
			}
			param[ 0 ] = count;
		}
	}
}
