#region Using clauses

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

#endregion

namespace WeldaVo
{
	/// <summary>
	/// COM-visible because Load assigns the form as the browser's ObjectForScripting, so page
	/// script can call its public members such as ApplicationClose, ShowDisconnectedUI and
	/// SetActivationResult.
	/// </summary>
	[ComVisible(true)]
	public class DotNetUI : Form
	{
		private Label label3;
		WebBrowser webBrowser1;
		private GroupBox groupBox1;
		private Label lblState;
		private Button btnDeactivate;
		private Button btnActivate;
		private Button btnClose;
		private Button btnPlay;
		private TextBox txtKey;
		private WeldaVoBridge SABridge;
		/// <summary>
		/// Outcome reported to the caller; it is Cancel from construction until the continue-trial
		/// path sets OK.
		/// </summary>
		private DialogResult returnResult;
		private string formIcon;
		private string startPage;
		public string deactivationPage;
		private string offlinePage;
		private string activationSuccessPage;
		private string activationFailedPage;
		public string deactivationSuccessPage;
		public string deactivationFailedPage;
		/// <summary>
		/// Cached directory of the executable, filled on first read of MyDirectoryName.
		/// </summary>
		private string myDirectoryName;
		/// <summary>
		/// Last return code from a bridge call, where 0 means success and 1 asks for the current
		/// page to reload.
		/// </summary>
		private int myError;
		private string purchaseUrl;
		private string buttonState;
		private string supportUrl;
		private int appHeight;
		private int appWidth;
		/// <summary>
		/// myState through myRuns hold zero until SetSAState parses a state document.
		/// </summary>
		private int myState;
		private int myDays;
		private int mySeconds;
		private int myRuns;
		private string myLicenseKey;
		private string currentCulture;
		private string appProductName;
		private string appCustomerName;
		private bool showDeactivation;
		private bool activateOffline;
		private string saWindowTitle;

		/// <summary>
		/// MoveToTop passes SWP_NOMOVE | SWP_NOSIZE, so its SetWindowPos calls change only the
		/// z-order and keep the window's position and size.
		/// </summary>
		private const int SWP_NOMOVE = 0x0002;
		private const int SWP_NOSIZE = 0x0001;
		private const int SWP_NOACTIVATE = 0x0010;
		private const int SWP_SHOWWINDOW = 0x0040;
		private const int Flags = SWP_SHOWWINDOW | SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE;

		// DllImport
		[DllImport("user32.dll")]
		private static extern bool SetWindowPos(
			IntPtr hWnd, // window handle
			IntPtr hWndInsertAfter, // placement-order handle
			int X, // horizontal position
			int Y, // vertical position
			int cx, // width
			int cy, // height
			uint uFlags); // window positioning options

		[DllImport("user32.dll")]
		static extern IntPtr SetFocus(IntPtr hWnd);

		[DllImport("user32", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, BestFitMapping = false)]
		internal static extern bool SetForegroundWindow(HandleRef hwnd);

		/// <summary>
		/// Standard Win32 insert-after handles; MoveToTop switches the window to topmost and then
		/// back to not-topmost.
		/// </summary>
		private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
		private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
		private static readonly IntPtr HWND_TOP = new IntPtr(0);

		/// <summary>
		/// DeactivateThread treats this return code as success, together with 0.
		/// </summary>
		private const int kSAAuthorizeSuccess = -1006;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components!=null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.ComponentModel.IContainer components;

		private void InitializeComponent()
		{
			this.label3 = new System.Windows.Forms.Label();
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.lblState = new System.Windows.Forms.Label();
			this.btnDeactivate = new System.Windows.Forms.Button();
			this.btnActivate = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.btnPlay = new System.Windows.Forms.Button();
			this.txtKey = new System.Windows.Forms.TextBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Lucida Sans Unicode", 9.75F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label3.Location = new System.Drawing.Point(12, 231);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(423, 16);
			this.label3.TabIndex = 4;
			// 
			// webBrowser1
			// 
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.Location = new System.Drawing.Point(0, 0);
			this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.Size = new System.Drawing.Size(690, 488);
			this.webBrowser1.TabIndex = 7;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.lblState);
			this.groupBox1.Controls.Add(this.btnDeactivate);
			this.groupBox1.Controls.Add(this.btnActivate);
			this.groupBox1.Controls.Add(this.btnClose);
			this.groupBox1.Controls.Add(this.btnPlay);
			this.groupBox1.Controls.Add(this.txtKey);
			this.groupBox1.Location = new System.Drawing.Point(0, -2);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(690, 119);
			this.groupBox1.TabIndex = 14;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Auto Testing Panel - Visible in Debug only. Must be visible to use with Project W" +
				"hite";
			// 
			// lblState
			// 
			this.lblState.AutoSize = true;
			this.lblState.Location = new System.Drawing.Point(353, 50);
			this.lblState.Name = "lblState";
			this.lblState.Size = new System.Drawing.Size(42, 13);
			this.lblState.TabIndex = 20;
			this.lblState.Text = "lblState";
			// 
			// btnDeactivate
			// 
			this.btnDeactivate.Dock = System.Windows.Forms.DockStyle.Left;
			this.btnDeactivate.Location = new System.Drawing.Point(228, 16);
			this.btnDeactivate.Name = "btnDeactivate";
			this.btnDeactivate.Size = new System.Drawing.Size(84, 80);
			this.btnDeactivate.TabIndex = 15;
			this.btnDeactivate.Text = "btnDeactivate";
			this.btnDeactivate.UseVisualStyleBackColor = true;
			this.btnDeactivate.Click += new System.EventHandler(this.btnDeactivate_Click);
			// 
			// btnActivate
			// 
			this.btnActivate.Dock = System.Windows.Forms.DockStyle.Left;
			this.btnActivate.Location = new System.Drawing.Point(153, 16);
			this.btnActivate.Name = "btnActivate";
			this.btnActivate.Size = new System.Drawing.Size(75, 80);
			this.btnActivate.TabIndex = 14;
			this.btnActivate.Text = "btnActivate";
			this.btnActivate.UseVisualStyleBackColor = true;
			this.btnActivate.Click += new System.EventHandler(this.btnActivate_Click);
			// 
			// btnClose
			// 
			this.btnClose.Dock = System.Windows.Forms.DockStyle.Left;
			this.btnClose.Location = new System.Drawing.Point(78, 16);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(75, 80);
			this.btnClose.TabIndex = 19;
			this.btnClose.Text = "btnClose";
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// btnPlay
			// 
			this.btnPlay.Dock = System.Windows.Forms.DockStyle.Left;
			this.btnPlay.Location = new System.Drawing.Point(3, 16);
			this.btnPlay.Name = "btnPlay";
			this.btnPlay.Size = new System.Drawing.Size(75, 80);
			this.btnPlay.TabIndex = 18;
			this.btnPlay.Text = "btnPlay";
			this.btnPlay.UseVisualStyleBackColor = true;
			this.btnPlay.Click += new System.EventHandler(this.btnPlay_Click);
			// 
			// txtKey
			// 
			this.txtKey.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.txtKey.Location = new System.Drawing.Point(3, 96);
			this.txtKey.Name = "txtKey";
			this.txtKey.Size = new System.Drawing.Size(684, 20);
			this.txtKey.TabIndex = 17;
			// 
			// DotNetUI
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.LightSlateGray;
			this.ClientSize = new System.Drawing.Size(690, 488);
			this.Controls.Add(this.webBrowser1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DotNetUI";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Load += new System.EventHandler(this.DotNetUI_Load);
			this.Shown += new System.EventHandler(this.DotNetUI_Shown);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DotNetUI_FormClosing);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}



		/// <summary>
		/// Signatures used to re-run a setter on the UI thread through Control.Invoke.
		/// </summary>
		private delegate void SetActivationResultDelegate(string result, Color color);
		delegate void SetFormEnabledDelegate(bool enabled);
		private delegate void SetLicenseStateDelegate(string licenseState);

		#region Properties

		public DialogResult ReturnResult
		{
			get
			{
				return this.returnResult;
			}
			set
			{
				this.returnResult = value;
			}
		}
		/// <summary>
		/// Loads the icon file at once, so a missing or unreadable file throws in this setter.
		/// </summary>
		public string FormIcon
		{
			get 
			{
				return this.formIcon; 
			}
			set 
			{
				formIcon = value;
				Icon = new Icon(formIcon);
			}
		}
		/// <summary>
		/// Casts the integer straight to the enum with no range check; for example, 1 gives
		/// CenterScreen.
		/// </summary>
		public int FormStartPosition
		{
			get 
			{
				return (int)this.StartPosition; 
			}
			set 
			{
				StartPosition = (FormStartPosition)value;
			}
		}

		public string StartPage
		{
			get { return this.startPage; }
			set { this.startPage = value; }
		}

		public string DeactivationPage
		{
			get { return this.deactivationPage; }
			set { this.deactivationPage = value; }
		}

		public string OfflinePage
		{
			get { return this.offlinePage; }
			set { this.offlinePage = value; }
		}

		public string ActivationSuccessPage
		{
			get { return this.activationSuccessPage; }
			set { this.activationSuccessPage = value; }
		}

		public string ActivationFailedPage
		{
			get { return this.activationFailedPage; }
			set { this.activationFailedPage = value; }
		}

		public string DeactivationSuccessPage
		{
			get { return this.deactivationSuccessPage; }
			set { this.deactivationSuccessPage = value; }
		}

		public string DeactivationFailedPage
		{
			get { return this.deactivationFailedPage; }
			set { this.deactivationFailedPage = value; }
		}

		/// <summary>
		/// For an executable at ...\App\tool.exe this yields ...\App, and every default page path
		/// is built under it.
		/// </summary>
		public string MyDirectoryName
		{
			get 
			{
				if(	String.IsNullOrEmpty(this.myDirectoryName))
				{
					string fileName = System.Windows.Forms.Application.ExecutablePath;
					FileInfo fileInfo = new FileInfo(fileName);
					this.myDirectoryName = fileInfo.DirectoryName;
				}
				return myDirectoryName;
			}
		}

		public int MyError
		{
			get { return this.myError; }
			set { this.myError = value; }
		}

		public string PurchaseUrl
		{
			get { return this.purchaseUrl; }
			set { this.purchaseUrl = value; }
		}

		public string ButtonState
		{
			get { return this.buttonState; }
			set { this.buttonState = value; }
		}

		public string SupportUrl
		{
			get { return this.supportUrl; }
			set { this.supportUrl = value; }
		}

		/// <summary>
		/// Setting this also resizes the form, but the getter returns the stored value rather than
		/// the current Height.
		/// </summary>
		public int AppHeight
		{
			get { return this.appHeight; }
			set { this.appHeight = value; this.Height = this.appHeight; }
		}

		public int AppWidth
		{
			get { return this.appWidth; }
			set { this.appWidth = value; this.Width = this.appWidth;}
		}

		public int MyState
		{
			get { return this.myState; }
		}

		public int MyDays
		{
			get { return this.myDays; }
		}

		public int MySeconds
		{
			get { return this.mySeconds; }
		}

		public int MyRuns
		{
			get { return this.myRuns; }
		}

		public string MyLicenseKey
		{
			get { return this.myLicenseKey; }
			set { this.myLicenseKey = value; }
		}

		public string CurrentCulture
		{
			get { return this.currentCulture; }
			set { this.currentCulture = value; }

		}

		public string AppProductName
		{
			get { return this.appProductName; }
			set { this.appProductName = value; }
		}

		public string AppCustomerName
		{
			get { return this.appCustomerName; }
			set { this.appCustomerName = value; }
		}

		public bool ShowDeactivation
		{
			get { return this.showDeactivation; }
			set { this.showDeactivation = value; }
		}

		public bool ActivateOffline
		{
			get { return this.activateOffline; }
			set { this.activateOffline = value; }
		}

		public string MyWindowTitle
		{
			get { return this.saWindowTitle; }
			set { this.saWindowTitle = value; this.Text = value; }
		}

		#endregion

		/// <summary>
		/// Public, so page script can close the dialog with a Cancel result.
		/// </summary>
		public void ApplicationClose()
		{
			CloseCancel();
		}
		/// <summary>
		/// ReturnResult is set before Close so that FormClosing and the caller both see Cancel.
		/// </summary>
		private void CloseCancel()
		{
			this.ReturnResult = DialogResult.Cancel;
			Close();
		}
		/// <summary>
		/// Uses the same fallback as the offline branch in Load: the configured page, otherwise
		/// activateoffline.html in the culture folder.
		/// </summary>
		public void ShowDisconnectedUI()
		{
			if (String.IsNullOrEmpty(this.OfflinePage))
			{
				webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\activateoffline.html");
			}
			else
			{
				webBrowser1.Navigate(this.OfflinePage);
			}
		}

		#region Constructor

		public DotNetUI()
		{
			InitializeComponent();

			SABridge = new WeldaVoBridge();
			this.myState = 0;
			this.myDays = 0;
			this.mySeconds = 0;
			this.myRuns = 0;
			// Any close path that does not set OK therefore reports Cancel.
			this.ReturnResult = DialogResult.Cancel;
		}
		#endregion

		#region DeactivateThread
		/// <summary>
		/// Runs on a pool thread. After the bridge call it refreshes the state fields through
		/// callGetStateFunction and SetSAState before it picks the success or failed page. If the
		/// state string is empty, SetSAState opens a support page and leaves the fields unchanged.
		/// </summary>
		private void DeactivateThread(object parameter)
		{
			SetFormEnabled(false);
			int ret = SABridge.callDeactivationFunction();
			SetFormEnabled(true);

			this.MyError = ret;
			String saState = "";
			SABridge.callGetStateFunction(ref saState);
			SetSAState(saState);

			if (DotNetUI.kSAAuthorizeSuccess == ret || ret == 0)
			{
				if (String.IsNullOrEmpty(this.DeactivationSuccessPage))
				{
					webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\deactivation_success.html");
				}
				else
				{
					webBrowser1.Navigate(this.DeactivationSuccessPage);
				}
			}
			else
			{
				if (String.IsNullOrEmpty(this.DeactivationFailedPage))
				{
					webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\deactivation_failed.html");
				}
				else
				{
					webBrowser1.Navigate(this.DeactivationFailedPage);
				}
			}

		}

		/// <summary>
		/// Invoke is synchronous, so a worker thread continues only after the form's Enabled state
		/// has changed.
		/// </summary>
		private void SetFormEnabled(bool formEnabled) 
		{
			if (this.InvokeRequired)
			{
				DotNetUI.SetFormEnabledDelegate d = new DotNetUI.SetFormEnabledDelegate(SetFormEnabled);
				this.Invoke(d, new object[] { formEnabled });
			}
			else
			{
				this.Enabled = formEnabled;
			}
		}

		#endregion

		#region ActivateOfflineThread

		private void ActivateOfflineThread(object parameter)
		{
			// Starts at -1, so an exception from the bridge falls through to the failed page. In
			// that case myError keeps its earlier value, because the assignment is skipped.
			int ret = -1;

			try
			{

				ret = SABridge.callOfflineActivationFunction();

				this.myError = ret;
			}
			catch(Exception)
			{
			}
			finally
			{
				SetFormEnabled(true);
			}
			// A result of 0 shows the success page, 1 reloads the current page, and any other
			// value shows the failed page.
			if(ret == 0)
			{
				if (String.IsNullOrEmpty(this.ActivationSuccessPage))
				{
					webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\activation_success.html");
				}
				else
				{
					webBrowser1.Navigate(this.ActivationSuccessPage);
				}
			}
			else if(1 == ret)
			{
				webBrowser1.Refresh();
			}
			else
			{
				if (String.IsNullOrEmpty(this.ActivationFailedPage))
				{
					webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\activation_failed.html");
				}
				else
				{
					webBrowser1.Navigate(this.ActivationFailedPage);
				}
			}
		}
		#endregion
		
		#region GenerateOfflineActivationResult

		/// <summary>
		/// Reports the result of building an offline request by calling named script functions in
		/// the current page. A myError of 0 calls activationRequestGenerated, 1 reloads the page,
		/// and any other value calls activationRequestGenerationError. Script failures appear in a
		/// message box.
		/// </summary>
		private void ShowOfflineActivationResult()
		{ 
			// InvokeRequired required compares the thread ID of the
			// calling thread to the thread ID of the creating thread.
			// If these threads are different, it returns true.
			if (this.InvokeRequired)
			{
				DotNetUI.ShowOfflineActivationResultDelegate d = new DotNetUI.ShowOfflineActivationResultDelegate(ShowOfflineActivationResult);
				this.Invoke(d);
			}
			else
			{
				if(this.myError == 0)
				{
					try
					{
						webBrowser1.Document.InvokeScript("activationRequestGenerated");
					}
					catch(Exception ee)
					{
						MessageBox.Show("MessageError " + ee.Message);
					}
				}
				else if(1 == this.myError)
				{
					webBrowser1.Refresh();
				}
				else
				{
					try
					{     
						webBrowser1.Document.InvokeScript("activationRequestGenerationError");
					}
					catch(Exception ee)
					{
						MessageBox.Show("MessageError " + ee.Message);
					}
				}
			}
			
			MoveToTop(this);
		}

		private delegate void ShowOfflineActivationResultDelegate();

		#endregion

		#region GenerateOfflineActivationReqThread
		private void GenerateOfflineActivationReqThread(object parameter)
		{
			int ret = -1;

			try
			{
				ret = SABridge.callGenerateOfflineActivationReqFunction(MyLicenseKey);

				// Stored before ShowOfflineActivationResult, which chooses its branch from
				// myError.
				this.myError = ret;

				ShowOfflineActivationResult();
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message); 
			}
			finally
			{
				SetFormEnabled(true);
			}
		}
		#endregion

		#region ActivateThread
		private void ActivateThread(object parameter)
		{
			// Starts at -1, so an exception from the bridge stores -1 in myError and shows the
			// failed page.
			int ret = -1;
			try
			{
				ret = SABridge.callActivationFunction(MyLicenseKey);
			}
			catch(Exception)
			{
			}
			finally
			{
				// Re-enables the form even on paths that never disabled it, such as btnActivate
				// and the sa_license_key page.
				SetFormEnabled(true);
			}
			if(ret == 0)
			{
				this.myError = ret;
				if (String.IsNullOrEmpty(this.ActivationSuccessPage))
				{
					webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\activation_success.html");
				}
				else
				{
					webBrowser1.Navigate(this.ActivationSuccessPage);
				}
			}
			else
			{
				this.myError = ret;
				if (String.IsNullOrEmpty(this.ActivationFailedPage))
				{
					webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\activation_failed.html");
				}
				else
				{
					webBrowser1.Navigate(this.ActivationFailedPage);
				}
			}
		}
		#endregion

		/// <summary>
		/// Parses an SAState XML document whose child elements fill the counters, names, URLs and
		/// flags. An empty string opens a fixed support error page through the shell and returns
		/// without changing any field. Malformed XML shows a message box and is rethrown. A missing
		/// element throws when its InnerText is read, and non-numeric text throws from Int32.Parse.
		/// </summary>
		public void SetSAState(string saState)
		{

			XmlDocument doc = new XmlDocument();
			// A null resolver stops the parser from fetching external entities or DTDs.
			doc.XmlResolver = null;
			if(String.IsNullOrEmpty(saState))
			{
				string url = "http://support.example/codesupport/error.aspx?code=-9999&customername=unknown&productname=unknown";
				Process myProcess = new Process();
				myProcess.StartInfo.FileName = url;
				myProcess.StartInfo.UseShellExecute = true;
				myProcess.Start();
				return; 
			}

			try
			{
				doc.LoadXml(saState);
			}
			catch (XmlException ex)
			{	
				MessageBox.Show("System UI configuration error, exiting.");
				throw ex;
			}
			XmlElement root = doc.DocumentElement;

			XmlNode sRuns = root.SelectSingleNode("/SAState/Runs");
			this.myRuns = Int32.Parse(sRuns.InnerText);

			XmlNode sDays = root.SelectSingleNode("/SAState/Days");
			this.myDays = Int32.Parse(sDays.InnerText);

			XmlNode sTicks = root.SelectSingleNode("/SAState/Ticks");
			// The Ticks element is stored as mySeconds and exposed through MySeconds.
			this.mySeconds = Int32.Parse(sTicks.InnerText);

			XmlNode sState = root.SelectSingleNode("/SAState/State");
			this.myState = Int32.Parse(sState.InnerText);

			sState = root.SelectSingleNode("/SAState/ProductName");
			this.AppProductName = sState.InnerText;

			sState = root.SelectSingleNode("/SAState/CustomerName");
			this.AppCustomerName = sState.InnerText;

			sState = root.SelectSingleNode("/SAState/SupportUrl");
			this.SupportUrl = sState.InnerText;

			sState = root.SelectSingleNode("/SAState/PurchaseUrl");
			this.PurchaseUrl = sState.InnerText;

			sState = root.SelectSingleNode("/SAState/ButtonState");
			this.ButtonState = sState.InnerText;

			sState = root.SelectSingleNode("/SAState/ShowDeactivation");
			// Any nonzero integer means true: "2" gives true and "0" gives false.
			this.ShowDeactivation = Convert.ToBoolean(Int32.Parse(sState.InnerText));

			sState = root.SelectSingleNode("/SAState/ActivateOffline");
			this.ActivateOffline = Convert.ToBoolean(Int32.Parse(sState.InnerText));

			// For example, state 1, ticks 30, days 5 and runs 2 give "state: 1 | ticks: 30 | days:
			// 5 | runs: 2".
			this.lblState.Text = string.Format("state: {0} | ticks: {1} | days: {2} | runs: {3}", this.MyState, this.MySeconds, this.MyDays, this.MyRuns );
		}

		public void SetActivationResult(string result, Color color)
		{
			// InvokeRequired required compares the thread ID of the
			// calling thread to the thread ID of the creating thread.
			// If these threads are different, it returns true.
			if (this.label3.InvokeRequired)
			{
				DotNetUI.SetActivationResultDelegate d = new DotNetUI.SetActivationResultDelegate(SetActivationResult);
				this.Invoke(d, new object[] { result, color });
			}
			else
			{

				this.label3.BackColor = color;
				this.label3.Text = result;
			}
		}

		/// <summary>
		/// Attaches the script object and event handlers before the first Navigate so that the
		/// first page's events are handled. It then picks the culture folder, resolves the
		/// configured pages and navigates. The deactivation page takes priority, then the offline
		/// page, then the start page. ShowDeactivation and ActivateOffline must therefore be set
		/// before the form loads.
		/// </summary>
		private void DotNetUI_Load(object sender, System.EventArgs e)
		{
			webBrowser1.ObjectForScripting = this;
			webBrowser1.AllowWebBrowserDrop = false;
			webBrowser1.Navigated += new WebBrowserNavigatedEventHandler(webBrowser1_Navigated);
			webBrowser1.Navigating += new WebBrowserNavigatingEventHandler(webBrowser1_Navigating);
			webBrowser1.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser1_DocumentCompleted);

			CurrentCulture = System.Globalization.CultureInfo.CurrentCulture.Name;

			// A culture such as "fr-FR" without a matching folder beside the executable falls back
			// to "en-us".
			if(!System.IO.Directory.Exists(MyDirectoryName + "\\" + CurrentCulture))
			{
				CurrentCulture = "en-us";
			}

			// Relative paths are resolved here, in the culture folder that the pages come from.
			this.setNavigation();


			// The original key is fetched so that DocumentCompleted can prefill the deactivation
			// page's licenseKey field.
			if(this.ShowDeactivation)
			{
				String km = "";
				SABridge.callGetOriginalLicenseKeyFunction(ref km);
				this.MyLicenseKey = km;
			}

			if(!this.ShowDeactivation)
			{
				if(!this.ActivateOffline)
				{
					if (String.IsNullOrEmpty(this.StartPage))
					{
						webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\main.html");
					}
					else
					{
						webBrowser1.Navigate(this.StartPage);
					}
				}
				else
				{
					if (String.IsNullOrEmpty(this.OfflinePage))
					{
						webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\activateoffline.html");
					}
					else
					{
						webBrowser1.Navigate(this.OfflinePage);
					}
				}
			}
			else
			{
				if (String.IsNullOrEmpty(this.DeactivationPage))
				{
					webBrowser1.Navigate("file://" + this.MyDirectoryName + "\\" + this.CurrentCulture + "\\deactivationkey.html");
				}
				else
				{
					webBrowser1.Navigate(this.DeactivationPage);
				}
			}
		}
		private string GetLicenseKeyParam(string url)
		{
			// The key runs over letters, digits, underscores and dashes, so "licensekey=AB12-CD34"
			// yields "AB12-CD34". A missing parameter yields "".
			Match m = Regex.Match(url, "licensekey=[\\w-]+");
			if(m.Success)
			{
				// Characters outside the pattern end the key, so "licensekey=AB12+X" yields
				// "AB12".
				return m.Value.Replace("licensekey=","");
			}
			else
			{
				return "";
			}
		}
		/// <summary>
		/// Each address checked here is cancelled so the browser never tries to load the custom
		/// scheme. The checks are separate ifs, so every test runs for every navigation. When an
		/// address has no "?licensekey=" part, MyLicenseKey keeps its previous value.
		/// </summary>
		private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
		{
			if(e.Url.ToString().IndexOf("sa://generateofflineact") != -1)
			{
				if(e.Url.ToString().IndexOf("?licensekey=") != -1)
				{
					string lk = GetLicenseKeyParam(e.Url.ToString());
					this.MyLicenseKey = lk;
				}

				SetFormEnabled(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(GenerateOfflineActivationReqThread));
				e.Cancel = true;
			}
			if(e.Url.ToString().IndexOf("sa://offlineact") != -1)
			{
				SetFormEnabled(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(ActivateOfflineThread));
				e.Cancel = true;
			}
			if(e.Url.ToString() == "sa://continue_trial/")
			{

				e.Cancel = true;
				
				this.ReturnResult = DialogResult.OK;
				// Ends the whole message loop rather than just closing the form, after recording
				// OK.
				Application.Exit();
			}
			if(e.Url.ToString() == "sa://close/")
			{

				e.Cancel = true;
				
				CloseCancel();
			}
			if(e.Url.ToString().IndexOf("sa://activate") != -1)
			{
				if(e.Url.ToString().IndexOf("?licensekey=") != -1)
				{
					string lk = GetLicenseKeyParam(e.Url.ToString());
					this.MyLicenseKey = lk;
				}

				SetFormEnabled(false);
				ThreadPool.QueueUserWorkItem(new WaitCallback(ActivateThread));
				e.Cancel = true;
			}
			if(e.Url.ToString().IndexOf("sa://deactivate") != -1)
			{
				// The form is not disabled here; DeactivateThread disables it itself.
				ThreadPool.QueueUserWorkItem(new WaitCallback(DeactivateThread));
				e.Cancel = true;
			}
		}

		private void webBrowser1_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			// A page that holds an sa_license_key element starts activation by itself, using that
			// element's text as the key.
			if(this.webBrowser1.DocumentText.IndexOf("sa_license_key") != -1)
			{
				HtmlElement el = webBrowser1.Document.GetElementById("sa_license_key");
				if(el != null)
				{
					this.MyLicenseKey = el.InnerText;
					ThreadPool.QueueUserWorkItem(new WaitCallback(ActivateThread));
				}
			}

			try
			{
				// The page title wins and is remembered; otherwise the remembered title is reused.
				// If Document or the stored title is null, the exception handler clears the
				// caption.
				if(webBrowser1.Document.Title.Length != 0)
				{
					this.MyWindowTitle = webBrowser1.Document.Title;
				}
				else if(this.MyWindowTitle.Length != 0)
				{
					this.Text = this.MyWindowTitle;
				}
				else
				{
					this.Text = "";
				}
			}
			catch(Exception)
			{
				this.Text = "";
				return;
			}
		}

		private string GetPath(string pathFromXml)
		{
			if(pathFromXml.IndexOf("http://") != -1)
			{
				return pathFromXml;
			}
			else if(pathFromXml.IndexOf("file://") != -1)
			{
				return pathFromXml;
			}
			else
			{
				return "file://" + MyDirectoryName + "\\" + this.CurrentCulture + "\\" + pathFromXml;
			}
		}

		/// <summary>
		/// Reads navigation.xml from the current working directory, not from MyDirectoryName. Each
		/// element is optional, and a missing one leaves its property unchanged. When the file is
		/// absent, only the start and activation result pages are cleared to null, so their
		/// defaults apply. The deactivation and offline pages keep any values set through their
		/// properties.
		/// </summary>
		private void setNavigation()
		{
			FileInfo fi = new FileInfo("navigation.xml");
			if(fi.Exists)
			{
				XmlTextReader xmlRdr = new XmlTextReader(fi.FullName);
				// The null resolver keeps the reader from resolving external entities.
				xmlRdr.XmlResolver = null;

				XmlDocument doc = new XmlDocument();

				doc.Load(xmlRdr);

				XmlNode start = doc.SelectSingleNode("/Navigation/StartPage");
				if(start != null)
				{
					this.StartPage = this.GetPath(start.InnerText);
				}

				start = doc.SelectSingleNode("/Navigation/DeactivationPage");
				if(start != null)
				{
					this.DeactivationPage = this.GetPath(start.InnerText);
				}

				start = doc.SelectSingleNode("/Navigation/DeactivationSuccessPage");
				if(start != null)
				{
					this.DeactivationSuccessPage = this.GetPath(start.InnerText);
				}

				start = doc.SelectSingleNode("/Navigation/DeactivationFailedPage");
				if(start != null)
				{
					this.DeactivationFailedPage = this.GetPath(start.InnerText);
				}

				start = doc.SelectSingleNode("/Navigation/ActivationSuccessPage");
				if(start != null)
				{
					this.ActivationSuccessPage = this.GetPath(start.InnerText);
				}

				start = doc.SelectSingleNode("/Navigation/ActivationFailedPage");
				if(start != null)
				{
					this.ActivationFailedPage = this.GetPath(start.InnerText);
				}

				start = doc.SelectSingleNode("/Navigation/OfflineActivationPage");
				if(start != null)
				{
					OfflinePage = this.GetPath(start.InnerText);
				}
				
			}
			else
			{
				StartPage = null;
				ActivationSuccessPage = null;
				ActivationFailedPage = null;
			}
		}

		private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// Prefills the page's licenseKey field with the current key, but only when the page
			// text mentions that id and a key is known.
			if(this.webBrowser1.DocumentText.IndexOf("licenseKey") != -1)
			{
				if(!String.IsNullOrEmpty(myLicenseKey))
				{
					webBrowser1.Document.GetElementById("licenseKey").InnerText = myLicenseKey;
				}
			}

			// Only local file pages bring the window to the front.
			if(e.Url.IsFile)
			{
				MoveToTop(this);
			}
		}

		private void DotNetUI_Shown(object sender, EventArgs e)
		{
			MoveToTop(sender);
		}

		/// <summary>
		/// SetForegroundWindow may refuse to raise the window. In that case, briefly making the
		/// window topmost and then not-topmost raises it above the others without leaving it
		/// topmost, and focus is set afterwards. Any exception, including a sender that is not a
		/// Form, is ignored.
		/// </summary>
		private void MoveToTop(object sender)
		{
			try
			{
				System.Windows.Forms.Form f;
				f = (Form)sender;
				bool displayed = SetForegroundWindow(new HandleRef(f, f.Handle));
				if (!displayed)
				{
					SetWindowPos(f.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
					SetWindowPos(f.Handle, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
					SetFocus(f.Handle);
				}
			}
			catch (Exception)
			{
			}
		}

		private void DotNetUI_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Checks the form's own DialogResult property, not ReturnResult.
			if(e.CloseReason == CloseReason.UserClosing 
				&& this.DialogResult == DialogResult.Cancel)
			{
				this.returnResult = DialogResult.Cancel;
			}

		}

		private void btnActivate_Click(object sender, EventArgs e)
		{
			this.MyLicenseKey = this.txtKey.Text;
			ThreadPool.QueueUserWorkItem(new WaitCallback(ActivateThread));
		}

		private void btnDeactivate_Click(object sender, EventArgs e)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(DeactivateThread));
		}

		private void btnPlay_Click(object sender, EventArgs e)
		{
			webBrowser1.Navigate("sa://continue_trial");
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			webBrowser1.Navigate("sa://close");
		}

	}
}
