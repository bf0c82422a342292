using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WeldaVo
{
	/// <summary>
	/// Drives DotNetUI as the program does, with the renderer stand-in that the README loads; what
	/// the stand-in prints is kept in output.
	/// </summary>
	public class DialogTests : IDisposable
	{
		/// <summary>
		/// Kept so Dispose can put the real console back; output collects everything written
		/// meanwhile.
		/// </summary>
		private readonly TextWriter console = Console.Out;
		private readonly StringWriter output = new StringWriter();

		public DialogTests()
		{
			Console.SetOut(this.output);
			// xUnit builds a new instance per test, so each test starts with TestHost's default
			// state, outcome 0, no recorded key and no state reads.
			TestHost.Register();
		}

		public void Dispose()
		{
			Console.SetOut(this.console);
		}

		private static DotNetUI Show(string state, string title)
		{
			DotNetUI ui = new DotNetUI();
			// With no state the dialog keeps its own, which the first test shows opens the en-us
			// main page titled Activate.
			if (state != null)
			{
				ui.SetSAState(state);
			}
			ui.Show();
			WaitFor(() => ui.Text == title);
			return ui;
		}

		private static void WaitFor(Func<bool> condition)
		{
			DateTime limit = DateTime.Now.AddSeconds(10);
			while (!condition())
			{
				Assert.True(DateTime.Now < limit, "timed out");
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		private static WebBrowser Browser(DotNetUI ui)
		{
			return ui.Controls.OfType<WebBrowser>().Single();
		}

		private static void Follow(DotNetUI ui, string href, string title)
		{
			Browser(ui).Navigate(href);
			WaitFor(() => ui.Text == title);
		}

		private static void Click(DotNetUI ui, string name)
		{
			((Button)ui.Controls.Find(name, true).Single()).PerformClick();
		}

		/// <summary>
		/// Waits for the host's callback and for the dialog to settle, so that what the outcome
		/// led to has happened.
		/// </summary>
		private static void Settle(DotNetUI ui)
		{
			// Key is null after Register, so a non-null key means a callback ran; the extra 300 ms
			// of pumping lets any follow-up load or script call happen before a test checks that
			// it did not.
			WaitFor(() => TestHost.Key != null && ui.Enabled);
			DateTime until = DateTime.Now.AddMilliseconds(300);
			while (DateTime.Now < until)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		private static string TempPage(string name, string html)
		{
			string path = Path.Combine(Path.GetTempPath(), name);
			File.WriteAllText(path, html);
			return new Uri(path).AbsoluteUri;
		}

		[Fact]
		public void RunsOnItsOwnFromTheEnUsStartPage()
		{
			using (DotNetUI ui = Show(null, "Activate"))
			{
				Assert.Contains("/en-us/main.html", Browser(ui).Url.AbsoluteUri);
			}
		}

		/// <summary>
		/// Runs ShowUI on a thread of its own, as the host does, and does action on the dialog once
		/// it shows title.
		/// </summary>
		private static int ShowUI(string state, string title, Action<DotNetUI> action)
		{
			int result = 0;
			// ShowUI blocks until the dialog closes, so it runs on its own thread while this one
			// finds the form and runs action on the form's thread through Invoke.
			Thread host = new Thread(() => result = new WeldaVoBridge().ShowUI(state));
			host.Start();
			DotNetUI ui = null;
			WaitFor(() => (ui = Application.OpenForms.OfType<DotNetUI>().FirstOrDefault()) != null && ui.Text == title);
			ui.Invoke(action, ui);
			// Join makes result safe to read; a dialog still open after 10 seconds fails the test.
			Assert.True(host.Join(10000));
			return result;
		}

		[Fact]
		public void HostShowsTheDialogOnTheFirstPageThatTheStateAsksFor()
		{
			Assert.Equal((int)DialogResult.OK, ShowUI(TestHost.StateXml(2, "0", "0"), "Activate", ui => Browser(ui).Navigate("sa://continue_trial")));

			string key = null;
			Assert.Equal((int)DialogResult.Cancel, ShowUI(TestHost.StateXml(2, "1", "1"), "Deactivate", ui =>
			{
				// The deactivation page is filled in with the host's original key.
				key = Browser(ui).Document.GetElementById("licenseKey").InnerText;
				Browser(ui).Navigate("sa://close");
			}));
			Assert.Equal(TestHost.OriginalKey, key);

			Assert.Equal((int)DialogResult.Cancel, ShowUI(TestHost.StateXml(2, "0", "1"), "Activate offline", ui => ui.Close()));
		}

		[Fact]
		public void ActivatesWithTheKeyOfALink()
		{
			using (DotNetUI ui = Show(TestHost.State, "Activate"))
			{
				Follow(ui, "sa://activate?licensekey=AB12-CD34", "Activation succeeded");
				Assert.Equal("AB12-CD34", TestHost.Key);
			}
		}

		[Fact]
		public void ActivationFailsOnAnyOtherOutcomeAndStartsFromAKeyOnThePage()
		{
			TestHost.Outcome = 2;
			using (DotNetUI ui = Show(TestHost.State, "Activate"))
			{
				ui.Controls.Find("txtKey", true).Single().Text = "EF56";
				Click(ui, "btnActivate");
				WaitFor(() => ui.Text == "Activation failed");
				Assert.Equal("EF56", TestHost.Key);

				TestHost.Outcome = 0;
				// A loaded page with an sa_license_key element starts an activation with that
				// element's text.
				Browser(ui).Navigate(TempPage("sa_key.html", "<html><head><title>Key</title></head><body><p id=\"sa_license_key\">GH78</p></body></html>"));
				WaitFor(() => ui.Text == "Activation succeeded");
				Assert.Equal("GH78", TestHost.Key);
			}
		}

		[Fact]
		public void DeactivatesTheOriginalKeyAndReadsTheStateAgain()
		{
			using (DotNetUI ui = Show(TestHost.State, "Activate"))
			{
				// SetSAState took the first state directly, so the single read counted here is the
				// one after deactivation, and it brings in these 9 runs.
				TestHost.State = TestHost.StateXml(9, "0", "0");
				Follow(ui, "sa://deactivate", "Deactivation succeeded");
				Assert.Equal(TestHost.OriginalKey, TestHost.Key);
				Assert.Equal(1, TestHost.StateReads);
				Assert.Equal(9, ui.MyRuns);
			}
		}

		[Fact]
		public void DeactivationCountsMinus1006AsSuccessAndAnyOtherAsFailure()
		{
			using (DotNetUI ui = Show(TestHost.State, "Activate"))
			{
				// -1006 counts as a deactivation success, while outcome 2 fails.
				TestHost.Outcome = -1006;
				Click(ui, "btnDeactivate");
				WaitFor(() => ui.Text == "Deactivation succeeded");

				TestHost.Outcome = 2;
				Click(ui, "btnDeactivate");
				WaitFor(() => ui.Text == "Deactivation failed");
			}
		}

		[Fact]
		public void OfflineRequestTellsThePageItWasMade()
		{
			using (DotNetUI ui = Show(TestHost.StateXml(2, "0", "1"), "Activate offline"))
			{
				Browser(ui).Navigate("sa://generateofflineact?licensekey=IJ90");
				WaitFor(() => this.output.ToString().Contains("activationRequestGenerated()"));
				Assert.Equal("IJ90", TestHost.Key);
			}
		}

		[Fact]
		public void OfflineRequestReloadsOn1AndReportsAnError()
		{
			using (DotNetUI ui = Show(TestHost.StateXml(2, "0", "1"), "Activate offline"))
			{
				// Outcome 1 leaves the dialog on its page without calling either generation
				// script; outcome 2 calls the error script.
				TestHost.Outcome = 1;
				Browser(ui).Navigate("sa://generateofflineact?licensekey=IJ90");
				Settle(ui);
				Assert.DoesNotContain("activationRequestGeneration", this.output.ToString());
				Assert.Equal("Activate offline", ui.Text);

				TestHost.Outcome = 2;
				Browser(ui).Navigate("sa://generateofflineact?licensekey=IJ90");
				WaitFor(() => this.output.ToString().Contains("activationRequestGenerationError()"));
			}
		}

		[Fact]
		public void CompletesOfflineActivation()
		{
			using (DotNetUI ui = Show(TestHost.StateXml(2, "0", "1"), "Activate offline"))
			{
				Follow(ui, "sa://offlineact", "Activation succeeded");
			}
		}

		[Fact]
		public void OfflineActivationReloadsOn1AndFailsOnAnyOther()
		{
			using (DotNetUI ui = Show(TestHost.StateXml(2, "0", "1"), "Activate offline"))
			{
				// Outcome 1 keeps the offline page; outcome 2 leads to the failure page.
				TestHost.Outcome = 1;
				Browser(ui).Navigate("sa://offlineact");
				Settle(ui);
				Assert.Equal("Activate offline", ui.Text);

				TestHost.Outcome = 2;
				Follow(ui, "sa://offlineact", "Activation failed");
			}
		}

		[Fact]
		public void ContinuingTheTrialClosesWithOK()
		{
			using (DotNetUI ui = Show(TestHost.State, "Activate"))
			{
				Click(ui, "btnPlay");
				WaitFor(() => ui.IsDisposed);
				Assert.Equal(DialogResult.OK, ui.ReturnResult);
			}
		}

		[Fact]
		public void ClosingReportsCancel()
		{
			using (DotNetUI ui = Show(TestHost.State, "Activate"))
			{
				// Set to OK first, so that reading Cancel afterwards shows that closing set it.
				ui.ReturnResult = DialogResult.OK;
				Click(ui, "btnClose");
				WaitFor(() => ui.IsDisposed);
				Assert.Equal(DialogResult.Cancel, ui.ReturnResult);
			}
			using (DotNetUI ui = Show(TestHost.State, "Activate"))
			{
				ui.ReturnResult = DialogResult.OK;
				((DotNetUI)Browser(ui).ObjectForScripting).ApplicationClose();
				Assert.True(ui.IsDisposed);
				Assert.Equal(DialogResult.Cancel, ui.ReturnResult);
			}
		}

		[Fact]
		public void NavigationXmlPointsPagesElsewhere()
		{
			string folder = Directory.GetCurrentDirectory();
			// The dialog reads navigation.xml from the current folder; StartPage is a plain file
			// name and ActivationFailedPage a full URI, and finally removes the file and restores
			// the folder.
			Directory.SetCurrentDirectory(Path.GetTempPath());
			try
			{
				string failed = TempPage("failed.html", "<html><head><title>Own failure</title></head></html>");
				File.WriteAllText("navigation.xml", "<Navigation><StartPage>activateoffline.html</StartPage>"
					+ "<ActivationFailedPage>" + failed + "</ActivationFailedPage></Navigation>");
				TestHost.Outcome = 2;
				using (DotNetUI ui = Show(TestHost.State, "Activate offline"))
				{
					Follow(ui, "sa://activate?licensekey=AB12", "Own failure");
				}
			}
			finally
			{
				File.Delete("navigation.xml");
				Directory.SetCurrentDirectory(folder);
			}
		}

		[Fact]
		public void PageScriptReachesTheForm()
		{
			using (DotNetUI ui = Show(TestHost.State, "Activate"))
			{
				// The form is its own ObjectForScripting, so these are the calls page script makes
				// through window.external.
				DotNetUI external = (DotNetUI)Browser(ui).ObjectForScripting;
				external.ShowDisconnectedUI();
				WaitFor(() => ui.Text == "Activate offline");
				external.SetActivationResult("Refused", Color.Red);
				Assert.Equal("Refused", ui.Controls["label3"].Text);
				external.MyWindowTitle = "Licence";
				Assert.Equal("Licence", ui.Text);
			}
		}

		[Fact]
		public void StateFlagsTakeAnyNonZeroNumberAsTrue()
		{
			using (DotNetUI ui = new DotNetUI())
			{
				ui.SetSAState(TestHost.StateXml(2, "2", "0"));
				Assert.True(ui.ShowDeactivation);
				Assert.False(ui.ActivateOffline);
			}
		}

		[Fact]
		public void PageWithoutTitleKeepsTheWindowTitle()
		{
			using (DotNetUI ui = Show(TestHost.State, "Activate"))
			{
				Browser(ui).Navigate(TempPage("untitled.html", "<html><body>no title</body></html>"));
				WaitFor(() => this.output.ToString().Contains("untitled.html"));
				Assert.Equal("Activate", ui.Text);
			}
		}
	}
}
