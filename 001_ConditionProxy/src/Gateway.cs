/*
 * Loads condition tests from an assembly file by short type name under "WarningEngine." and runs
 * them on a pinned float array, which each test reads and writes through a pointer.
 * CreateWarningInstanceList must run first to fill the cache that InvokeConditionTestInstance
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;

namespace ConditionProxy
{
	public interface IConditionTest
	{
		unsafe void ConditionTest(int valueCount, float* param);
	}

	[Serializable]
	public class Gateway : MarshalByRefObject
	{
		Dictionary<string, IConditionTest> _warningInstances;

		public override object InitializeLifetimeService()
		{
			// Returning null means the remoting lease never expires, so the object stays alive
			// between calls.
			return null;
		}

		public void CreateWarningInstanceList( string assembly, string[] typeList )
		{
			_warningInstances = new Dictionary<string, IConditionTest>();

			Assembly wasm = Assembly.LoadFrom( assembly );
			foreach ( string type in typeList )
			{
				string qualifiedName = "WarningEngine." + type;
				IConditionTest test = (IConditionTest)wasm.CreateInstance( qualifiedName );
				if ( test != null )
				{
					// A name repeated in typeList throws here, as Add rejects duplicate keys.
					_warningInstances.Add( type, test );
				}
			}
		}
		
		public unsafe void InvokeConditionTestInstance( string type, int count, ref float[] param )
		{
			IConditionTest test = null;
			// An unknown type name runs nothing and leaves param untouched.
			if ( _warningInstances.TryGetValue( type, out test ) )
			{
				fixed ( float* ptr = param )
				{
					test.ConditionTest( count, ptr );
				}
			}
		}

		public unsafe int InvokeConditionTest( string assembly, string type, float[] param )
		{
			string qualifiedName = "WarningEngine." + type;

			Assembly wasm = Assembly.LoadFrom( assembly );
			IConditionTest test = (IConditionTest)wasm.CreateInstance( qualifiedName );

			// The test writes into the clone, so the caller's array stays unchanged.
			float[] observable = (float[])param.Clone();
			if ( test != null )
			{
				fixed ( float* ptr = observable )
				{
					test.ConditionTest( 1, ptr );
				}
			}

			// The result is the first slot truncated toward zero: 2.7 returns 2.
			return (int)observable[ 0 ];
		}
	}
}
