using System;
using System.IO;
using ConditionProxy;

// The library's example caller: makes Gateway in a second AppDomain, hands it the condition-test
// assembly (WarningEngine.dll beside this program, or the path given) and runs its tests through the proxy.
namespace ConditionCaller
{
	static class ConditionCaller
	{
		static void Main( string[] args )
		{
			string assembly = args.Length > 0 ? Path.GetFullPath( args[ 0 ] ) : Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "WarningEngine.dll" );

			AppDomain domain = AppDomain.CreateDomain( "ConditionTests" );
			Gateway gateway = (Gateway)domain.CreateInstanceAndUnwrap( typeof( Gateway ).Assembly.FullName, typeof( Gateway ).FullName );

			gateway.CreateWarningInstanceList( assembly, new string[] { "AboveThreshold", "CountOverLimit", "NoSuchTest" } );

			float[] above = { 0, 5, 3 };
			gateway.InvokeConditionTestInstance( "AboveThreshold", 2, ref above );
			Print( "AboveThreshold", above );

			float[] count = { 0, 0.5f, 2, 3, 1 };
			gateway.InvokeConditionTestInstance( "CountOverLimit", 4, ref count );
			Print( "CountOverLimit", count );

			float[] skipped = { 7, 8 };
			gateway.InvokeConditionTestInstance( "NoSuchTest", 1, ref skipped );
			Print( "NoSuchTest", skipped );

			float[] once = { 0, 4, 2 };
			int result = gateway.InvokeConditionTest( assembly, "AboveThreshold", once );
			Console.WriteLine( "InvokeConditionTest AboveThreshold: {0}", result );
			Print( "Caller's array", once );

			AppDomain.Unload( domain );
		}

		static void Print( string name, float[] values )
		{
			Console.WriteLine( "{0}: {1}", name, string.Join( " ", Array.ConvertAll( values, v => v.ToString( System.Globalization.CultureInfo.InvariantCulture ) ) ) );
		}
	}
}
