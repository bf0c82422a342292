// Stand-in for the HTML engine behind Mono's WebBrowser control, which Debian doesn't package.
// Mono loads it with MONO_BROWSER_ENGINE=webkit. It renders nothing: it opens file:// pages,
// raises the load events that WebBrowser turns into Navigating, DocumentCompleted and Navigated,
// answers the few DOM reads the dialog makes, and prints what a user would have seen. Each line
// on standard input is a link to follow.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable 67

namespace Mono.WebKit
{
	public class WebBrowser : IWebBrowser, INavigation
	{
		private static WebBrowser active;
		private static Thread linkReader;
		private Control control;
		private Uri current;
		private Node document;

		public bool Load(IntPtr handle, int width, int height)
		{
			this.control = Control.FromHandle(handle);
			return true;
		}

		public void Go(string url)
		{
			this.control.BeginInvoke(new Action<string>(this.Open), url);
		}

		public void Reload(ReloadOption option)
		{
			this.Go(this.current.AbsoluteUri);
		}

		/// <summary>
		/// Opens a link as a click would: relative links resolve against the current page, only an
		/// existing file becomes the new document, and anything else leaves the current one in place.
		/// </summary>
		private void Open(string href)
		{
			// Unlike a real engine, which fetches any URL, only an existing local file is loaded;
			// for anything else, including a cancelled start, LoadFinished is raised again for the
			// page already shown, or nothing at all before the first page.
			Uri target = this.current == null ? new Uri(href) : new Uri(this.current, href);
			LoadStartedEventArgs started = new LoadStartedEventArgs(target.AbsoluteUri, "");
			this.LoadStarted?.Invoke(this, started);
			if (this.control.IsDisposed)
			{
				return;
			}
			if (!started.Cancel && target.IsFile && File.Exists(target.LocalPath))
			{
				this.current = target;
				this.document = new Node(File.ReadAllText(target.LocalPath), null);
				Console.WriteLine("page: {0} \"{1}\"", target.AbsoluteUri, this.document.Title);
				this.LoadFinished?.Invoke(this, new LoadFinishedEventArgs(target.AbsoluteUri));
				this.LoadCommited?.Invoke(this, new LoadCommitedEventArgs(target.AbsoluteUri));
				active = this;
				if (linkReader == null)
				{
					linkReader = new Thread(ReadLinks);
					linkReader.IsBackground = true;
					linkReader.Start();
				}
			}
			else if (this.current != null)
			{
				this.LoadFinished?.Invoke(this, new LoadFinishedEventArgs(this.current.AbsoluteUri));
			}
		}

		private static void ReadLinks()
		{
			string line;
			// Links to follow come from standard input, one per line, and go to the browser that
			// loaded a page last; a real engine takes them from clicks on the rendered page.
			while ((line = Console.In.ReadLine()) != null)
			{
				if (line.Trim().Length != 0)
				{
					active.Go(line.Trim());
				}
			}
		}

		public IDocument Document
		{
			get { return this.document; }
		}

		public bool Initialized
		{
			get { return this.control != null; }
		}

		public void Activate() { }
		public void Deactivate() { }
		public void FocusIn(FocusOption focus) { }
		public void FocusOut() { }
		public void Resize(int width, int height) { }
		public void Shutdown() { }
		public INavigation Navigation => this;
		/// <summary>
		/// Script execution, rendering from strings and history moves throw here, whereas a real
		/// engine carries them out.
		/// </summary>
		public void ExecuteScript(string script) => throw new NotSupportedException();
		public void Render(byte[] data) => throw new NotSupportedException();
		public void Render(string html) => throw new NotSupportedException();
		public void Render(string html, string uri, string contentType) => throw new NotSupportedException();
		public bool Offline { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public IWindow Window => throw new NotSupportedException();
		public bool Back() => throw new NotSupportedException();
		public bool Forward() => throw new NotSupportedException();
		public void Go(int index) => throw new NotSupportedException();
		public void Go(int index, bool relative) => throw new NotSupportedException();
		public void Go(string url, LoadFlags flags) => throw new NotSupportedException();
		public void Home() => throw new NotSupportedException();
		public void Reload() => throw new NotSupportedException();
		public void Stop() => throw new NotSupportedException();
		/// <summary>
		/// Fixed at false with no history kept, unlike a real engine, which reports whether there
		/// is a page to go back or forward to.
		/// </summary>
		public bool CanGoBack => false;
		public bool CanGoForward => false;
		public int HistoryCount => throw new NotSupportedException();

		public event AlertEventHandler Alert;
		public event ContextMenuEventHandler ContextMenuShown;
		public event CreateNewWindowEventHandler CreateNewWindow;
		public event EventHandler Focus;
		public event NodeEventHandler KeyDown;
		public event NodeEventHandler KeyPress;
		public event NodeEventHandler KeyUp;
		public event LoadCommitedEventHandler LoadCommited;
		public event LoadFinishedEventHandler LoadFinished;
		public event LoadStartedEventHandler LoadStarted;
		public event NodeEventHandler MouseClick;
		public event NodeEventHandler MouseDoubleClick;
		public event NodeEventHandler MouseDown;
		public event NodeEventHandler MouseEnter;
		public event NodeEventHandler MouseLeave;
		public event NodeEventHandler MouseMove;
		public event NodeEventHandler MouseUp;
		public event NavigationRequestedEventHandler NavigationRequested;
		public event ProgressChangedEventHandler ProgressChanged;
		public event SecurityChangedEventHandler SecurityChanged;
		public event StatusChangedEventHandler StatusChanged;
	}

	/// <summary>
	/// A page (id null, html the file's text) or one element of it (html its text, which stands
	/// at start in its owner's html).
	/// </summary>
	public class Node : IDocument, IElement
	{
		private string html;
		private string id;
		private Node owner;
		private int start;

		public Node(string html, string id)
		{
			this.html = html;
			this.id = id;
		}

		public string Title
		{
			get { return Regex.Match(this.html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value; }
			set { throw new NotSupportedException(); }
		}

		public IElement DocumentElement
		{
			get { return this; }
		}

		public string OuterHTML
		{
			get { return this.html; }
			set { throw new NotSupportedException(); }
		}

		public IElement GetElementById(string elementId)
		{
			// Lookup is a text match on the raw HTML, not a parsed DOM: the id must be written in
			// double quotes, and the element ends at the first closing tag of the same name.
			Match m = Regex.Match(this.html, "<(\\w+)[^>]*\\bid=\"" + Regex.Escape(elementId) + "\"[^>]*>(.*?)</\\1>", RegexOptions.Singleline);
			if (!m.Success)
			{
				return null;
			}
			Node element = new Node(m.Groups[2].Value, elementId);
			element.owner = this;
			element.start = m.Groups[2].Index;
			return element;
		}

		public string InnerText
		{
			// Returns the raw markup between the tags, where a DOM's innerText gives the text
			// without tags.
			get { return this.html; }
			set
			{
				// The new value is spliced into the owner's HTML as written, not escaped as DOM
				// text, and printed; later lookups on the owner see it.
				this.owner.html = this.owner.html.Substring(0, this.start) + value + this.owner.html.Substring(this.start + this.html.Length);
				this.html = value;
				Console.WriteLine("#{0} = {1}", this.id, value);
			}
		}

		public string InvokeScript(string script)
		{
			// Nothing is run: the script is printed and null is returned.
			Console.WriteLine("script: {0}", script);
			return null;
		}

		public IAttribute CreateAttribute(string name) => throw new NotSupportedException();
		public IElement CreateElement(string tagName) => throw new NotSupportedException();
		public IElement GetElement(int x, int y) => throw new NotSupportedException();
		public IElementCollection GetElementsByTagName(string name) => throw new NotSupportedException();
		public void Write(string text) => throw new NotSupportedException();
		public IElement Active => throw new NotSupportedException();
		public string ActiveLinkColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public IElementCollection Anchors => throw new NotSupportedException();
		public IElementCollection Applets => throw new NotSupportedException();
		public string BackColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public string Background { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public IElement Body => throw new NotSupportedException();
		public string Charset { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public string Cookie { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public IDocumentType DocType => throw new NotSupportedException();
		public string Domain => throw new NotSupportedException();
		public string ForeColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public IElementCollection Forms => throw new NotSupportedException();
		public IElementCollection Images => throw new NotSupportedException();
		public IDOMImplementation Implementation => throw new NotSupportedException();
		public string LinkColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public IElementCollection Links => throw new NotSupportedException();
		public IStylesheetList Stylesheets => throw new NotSupportedException();
		public string Url => throw new NotSupportedException();
		public string VisitedLinkColor { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public IWindow Window => throw new NotSupportedException();
		public event EventHandler LoadStopped;

		public IElement AppendChild(IElement child) => throw new NotSupportedException();
		public void Blur() => throw new NotSupportedException();
		public void Focus() => throw new NotSupportedException();
		public string GetAttribute(string name) => throw new NotSupportedException();
		public bool HasAttribute(string name) => throw new NotSupportedException();
		public void ScrollIntoView(bool alignWithTop) => throw new NotSupportedException();
		public void SetAttribute(string name, string value) => throw new NotSupportedException();
		public IElementCollection All => throw new NotSupportedException();
		public IElementCollection Children => throw new NotSupportedException();
		public int ClientHeight => throw new NotSupportedException();
		public int ClientWidth => throw new NotSupportedException();
		public Stream ContentStream => throw new NotSupportedException();
		public bool Disabled { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public string InnerHTML { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public int OffsetHeight => throw new NotSupportedException();
		public int OffsetLeft => throw new NotSupportedException();
		public IElement OffsetParent => throw new NotSupportedException();
		public int OffsetTop => throw new NotSupportedException();
		public int OffsetWidth => throw new NotSupportedException();
		public string OuterText { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public int ScrollHeight => throw new NotSupportedException();
		public int ScrollLeft { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public int ScrollTop { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public int ScrollWidth => throw new NotSupportedException();
		public string Style { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public int TabIndex { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public string TagName => throw new NotSupportedException();

		public INode AppendChild(INode child) => throw new NotSupportedException();
		public void AttachEventHandler(string eventName, Delegate handler) => throw new NotSupportedException();
		public void AttachEventHandler(string eventName, EventHandler handler) => throw new NotSupportedException();
		public void DetachEventHandler(string eventName, Delegate handler) => throw new NotSupportedException();
		public void DetachEventHandler(string eventName, EventHandler handler) => throw new NotSupportedException();
		public void FireEvent(string eventName) => throw new NotSupportedException();
		public INode InsertBefore(INode newChild, INode refChild) => throw new NotSupportedException();
		public INode RemoveChild(INode child) => throw new NotSupportedException();
		public INode ReplaceChild(INode newChild, INode oldChild) => throw new NotSupportedException();
		public IntPtr AccessibleObject => throw new NotSupportedException();
		public IAttributeCollection Attributes => throw new NotSupportedException();
		public INodeList ChildNodes => throw new NotSupportedException();
		public INode FirstChild => throw new NotSupportedException();
		public INode LastChild => throw new NotSupportedException();
		public string LocalName => throw new NotSupportedException();
		public INode Next => throw new NotSupportedException();
		public IDocument Owner => throw new NotSupportedException();
		public INode Parent => throw new NotSupportedException();
		public INode Previous => throw new NotSupportedException();
		public NodeType Type => throw new NotSupportedException();
		public string Value { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public event NodeEventHandler Click;
		public event NodeEventHandler DoubleClick;
		public event NodeEventHandler KeyDown;
		public event NodeEventHandler KeyPress;
		public event NodeEventHandler KeyUp;
		public event NodeEventHandler MouseDown;
		public event NodeEventHandler MouseEnter;
		public event NodeEventHandler MouseLeave;
		public event NodeEventHandler MouseMove;
		public event NodeEventHandler MouseOver;
		public event NodeEventHandler MouseUp;
		public event NodeEventHandler OnBlur;
		public event NodeEventHandler OnFocus;
	}
}
