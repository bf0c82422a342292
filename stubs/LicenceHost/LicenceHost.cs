// Stand-in for the native licence engine that hosts the dialog. It registers its callbacks with
// WeldaVoBridge as function pointers and shows the dialog through ShowUI. The engine's licence
// server can't be had, so every activation and deactivation is refused (outcome 2).
//   LicenceHost.exe STATE_FILE [ORIGINAL_KEY]
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WeldaVo
{
	internal static class LicenceHost
	{
		private const int Refused = 2;

		private static string licenseState;
		private static string originalLicenseKey;

		// The bridge holds only the function pointers, so the delegates live in static fields
		// that keep them from being collected.
		private static WeldaVoBridge.getStateFunction getState = GetState;
		private static WeldaVoBridge.getOriginalLicenseKeyFunction getOriginalLicenseKey = GetOriginalLicenseKey;
		private static WeldaVoBridge.activationFunction activation = Activate;
		private static WeldaVoBridge.deactivationFunction deactivation = Deactivate;
		private static WeldaVoBridge.offlineGenerateActivationReqFunction offlineRequest = GenerateOfflineActivationRequest;
		private static WeldaVoBridge.offlineActivationFunction offlineActivation = ActivateOffline;

		private static void Main(string[] args)
		{
			licenseState = File.ReadAllText(args[0]);
			originalLicenseKey = args.Length > 1 ? args[1] : "";

			WeldaVoBridge bridge = new WeldaVoBridge();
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

			Console.WriteLine("result: {0}", bridge.ShowUI(licenseState));
		}

		private static int Pointer(Delegate callback)
		{
			return Marshal.GetFunctionPointerForDelegate(callback).ToInt32();
		}

		private static void GetState(ref string state)
		{
			Console.WriteLine("getState");
			state = licenseState;
		}

		private static void GetOriginalLicenseKey(ref string licenseKey)
		{
			Console.WriteLine("getOriginalLicenseKey: {0}", originalLicenseKey);
			licenseKey = originalLicenseKey;
		}

		private static void Activate(string licenseKey, ref int outcome)
		{
			Console.WriteLine("activation: {0} refused", licenseKey);
			outcome = Refused;
		}

		private static void Deactivate(string licenseKey, ref int outcome)
		{
			Console.WriteLine("deactivation: {0} refused", licenseKey);
			outcome = Refused;
		}

		private static void ActivateOffline(ref int outcome)
		{
			Console.WriteLine("offline activation: refused");
			outcome = Refused;
		}

		/// <summary>
		/// Writes the request for the key into activation-request.txt in the working folder.
		/// </summary>
		private static void GenerateOfflineActivationRequest(string licenseKey, ref int outcome)
		{
			if (String.IsNullOrEmpty(licenseKey))
			{
				Console.WriteLine("offline request: no key");
				outcome = Refused;
				return;
			}
			File.WriteAllText("activation-request.txt", licenseKey);
			Console.WriteLine("offline request: {0} written to activation-request.txt", licenseKey);
			outcome = 0;
		}
	}
}
