/*
 * Plays the licence engine for the tests: Register resets the shared static fields and hands the
 * bridge a function pointer for each callback, and the callbacks then count state reads, record
 * the key they are given in Key and answer with Outcome. The fields are static, so every
 * registered bridge sees the same values, and a test sets Outcome or State before the step that
 * should see it. Deactivation, offline requests and offline activation all go through Activate, so
 * Key holds whichever key reached any of them last.
 */
using System;
using System.Runtime.InteropServices;

namespace WeldaVo
{
	/// <summary>
	/// The tests' licence engine: its callbacks record what they get and answer Outcome.
	/// </summary>
	internal static class TestHost
	{
		/// <summary>
		/// Handed to the bridge as the original key, which deactivation sends back.
		/// </summary>
		public const string OriginalKey = "ORIG-1234";
		public static string State;
		public static int Outcome;
		public static string Key;
		public static int StateReads;

		// The bridge holds only the pointers, so the delegates stay in static fields. Mono crashes
		// calling back through a lambda's pointer, and gives one pointer to every delegate of a
		// method, so each callback is a static method of its own.
		private static WeldaVoBridge.getStateFunction getState = GetState;
		private static WeldaVoBridge.getOriginalLicenseKeyFunction getOriginalLicenseKey = GetOriginalLicenseKey;
		private static WeldaVoBridge.activationFunction activation = Activate;
		private static WeldaVoBridge.deactivationFunction deactivation = Deactivate;
		private static WeldaVoBridge.offlineGenerateActivationReqFunction offlineRequest = GenerateOfflineActivationRequest;
		private static WeldaVoBridge.offlineActivationFunction offlineActivation = ActivateOffline;

		private static void GetState(ref string state)
		{
			StateReads++;
			state = State;
		}

		private static void GetOriginalLicenseKey(ref string licenseKey)
		{
			licenseKey = OriginalKey;
		}

		private static void Activate(string licenseKey, ref int outcome)
		{
			Key = licenseKey;
			outcome = Outcome;
		}

		private static void Deactivate(string licenseKey, ref int outcome)
		{
			Activate(licenseKey, ref outcome);
		}

		private static void GenerateOfflineActivationRequest(string licenseKey, ref int outcome)
		{
			Activate(licenseKey, ref outcome);
		}

		private static void ActivateOffline(ref int outcome)
		{
			// An empty key still makes Key non-null, which Settle in DialogTests waits on.
			Activate("", ref outcome);
		}

		public static string StateXml(int runs, string showDeactivation, string activateOffline)
		{
			// The flags are strings so a test can pass values like "2"; the other fields are
			// fixed.
			return "<SAState><Runs>" + runs + "</Runs><Days>5</Days><Ticks>3600</Ticks><State>1</State>"
				+ "<ProductName>Product</ProductName><CustomerName>Customer</CustomerName>"
				+ "<SupportUrl>http://localhost/support</SupportUrl><PurchaseUrl>http://localhost/buy</PurchaseUrl>"
				+ "<ButtonState>0</ButtonState><ShowDeactivation>" + showDeactivation + "</ShowDeactivation>"
				+ "<ActivateOffline>" + activateOffline + "</ActivateOffline></SAState>";
		}

		public static WeldaVoBridge Register()
		{
			// Two runs with both flags 0, the state whose first page is Activate.
			State = StateXml(2, "0", "0");
			Outcome = 0;
			Key = null;
			StateReads = 0;
			WeldaVoBridge bridge = new WeldaVoBridge();
			// Each setter takes the pointer by reference as an int, so one local is refilled for
			// each callback in turn.
			int pointer = Pointer(getState);
			bridge.SetGetStateFunction(ref pointer);
			pointer = Pointer(getOriginalLicenseKey);
			bridge.SetOriginalLicenseKeyFunction(ref pointer);
			pointer = Pointer(activation);
			bridge.SetActivationFunction(ref pointer);
			pointer = Pointer(deactivation);
			bridge.SetDeactivationFunction(ref pointer);
			pointer = Pointer(offlineRequest);
			bridge.SetGenerateOfflineActivationRequestFunction(ref pointer);
			pointer = Pointer(offlineActivation);
			bridge.SetOfflineActivationFunction(ref pointer);
			return bridge;
		}

		private static int Pointer(Delegate callback)
		{
			return Marshal.GetFunctionPointerForDelegate(callback).ToInt32();
		}
	}
}
