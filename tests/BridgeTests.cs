/*
 * Checks that each bridge call reaches the matching TestHost callback through its registered
 * pointer and returns the outcome that callback set.
 */
using Xunit;

namespace WeldaVo
{
	public class BridgeTests
	{
		[Fact]
		public void CallsTheHostsCallbacksThroughTheirPointers()
		{
			WeldaVoBridge bridge = TestHost.Register();

			TestHost.Outcome = 7;
			Assert.Equal(7, bridge.callActivationFunction("AB12"));
			Assert.Equal("AB12", TestHost.Key);

			TestHost.Outcome = 8;
			Assert.Equal(8, bridge.callDeactivationFunction());
			// Deactivation is called with no key, and the bridge passes on the host's original
			// key.
			Assert.Equal(TestHost.OriginalKey, TestHost.Key);

			string state = "";
			bridge.callGetStateFunction(ref state);
			Assert.Equal(TestHost.State, state);

			TestHost.Outcome = 9;
			Assert.Equal(9, bridge.callGenerateOfflineActivationReqFunction("CD34"));
			Assert.Equal("CD34", TestHost.Key);
			TestHost.Outcome = 1;
			Assert.Equal(1, bridge.callOfflineActivationFunction());
		}
	}
}
