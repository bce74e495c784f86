using System;
using System.IO;
using ConditionProxy;
using Xunit;

namespace Tests.ConditionProxy
{
    public class ConditionProxyTests : IDisposable
    {
        static readonly string Engine = Path.Combine(Run.Dir, "WarningEngine.dll");
        readonly AppDomain _domain = AppDomain.CreateDomain("ConditionTests");
        readonly Gateway _gateway;

        public ConditionProxyTests()
        {
            _gateway = (Gateway)_domain.CreateInstanceAndUnwrap(typeof(Gateway).Assembly.FullName, typeof(Gateway).FullName);
            _gateway.CreateWarningInstanceList(Engine, new[] { "AboveThreshold", "CountOverLimit", "NoSuchTest" });
        }

        public void Dispose() { AppDomain.Unload(_domain); }

        [Fact]
        public void ExampleRunsEachTestThroughTheProxy()
        {
            Assert.Equal("AboveThreshold: 1 5 3\nCountOverLimit: 2 0.5 2 3 1\nNoSuchTest: 7 8\n" +
                "InvokeConditionTest AboveThreshold: 1\nCaller's array: 0 4 2\n", Run.Program("ConditionCaller.exe", null));
        }

        [Fact]
        public void ListedTestsChangeTheCallersArray()
        {
            Assert.True(System.Runtime.Remoting.RemotingServices.IsTransparentProxy(_gateway));
            float[] values = { 9, 1, 2 };
            _gateway.InvokeConditionTestInstance("AboveThreshold", 2, ref values);
            Assert.Equal(new float[] { 0, 1, 2 }, values);
            values = new float[] { 0, 3, 0.5f, 2 };
            _gateway.InvokeConditionTestInstance("CountOverLimit", 3, ref values);
            Assert.Equal(new float[] { 2, 3, 0.5f, 2 }, values);
        }

        [Fact]
        public void MissingTestIsSkipped()
        {
            float[] values = { 7, 8 };
            _gateway.InvokeConditionTestInstance("NoSuchTest", 1, ref values);
            Assert.Equal(new float[] { 7, 8 }, values);
        }

        [Fact]
        public void OneShotTestReturnsFirstElementAndLeavesTheArray()
        {
            float[] values = { 0, 5, 1 };
            Assert.Equal(1, _gateway.InvokeConditionTest(Engine, "AboveThreshold", values));
            Assert.Equal(new float[] { 0, 5, 1 }, values);
            Assert.Equal(0, _gateway.InvokeConditionTest(Engine, "CountOverLimit", new float[] { 0, 1, 7 }));
        }
    }
}
