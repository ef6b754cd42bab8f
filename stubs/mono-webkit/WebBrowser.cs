// Stand-in for the browser engine behind the WebBrowser control. The control stands for Internet
// Explorer, a renderer, and Mono has no engine for it here; this is a plain stand-in, not a browser.
// Mono loads it when MONO_BROWSER_ENGINE=webkit and this assembly (mono-webkit) is found through MONO_PATH.
// Navigation fetches the page with WebRequest (so http_proxy applies) and runs its <script> blocks in
// Jint, with the control's ObjectForScripting as window.external; the document evaluates what the control
// hands InvokeScript in the page's engine and writes each script with its result to standard error.
// No rendering, no mouse relay, no focus model beyond autofocus. Members that no job reaches throw.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Jint;
using Jint.Runtime;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable CS0067 // events that the stand-in never raises

namespace Mono.WebKit
{
    /// <summary>
    /// Load only keeps the handle, from which Go later finds the control. It ignores the width and
    /// height, creates nothing and always reports success.
    /// </summary>
    public class WebBrowser : IWebBrowser, INavigation
    {
        private IntPtr handle;
        private Document document;

        public bool Load(IntPtr handle, int width, int height)
        {
            this.handle = handle;
            return true;
        }

        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        public void Render(byte[] data) => throw Node.Unsupported();
        public void Render(string html) => throw Node.Unsupported();
        public void Render(string html, string uri, string contentType) => throw Node.Unsupported();
        public void ExecuteScript(string script) => throw Node.Unsupported();
        public bool Initialized => true;
        public IWindow Window => throw Node.Unsupported();
        public IDocument Document => document;
        public bool Offline { get => false; set => throw Node.Unsupported(); }
        public INavigation Navigation => this;

        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown,
            MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event Mono.WebBrowser.ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;

        // Navigation: the page loads after the call returns, as in a browser
        public void Go(string url)
        {
            var control = (System.Windows.Forms.WebBrowser)Control.FromHandle(handle);
            control.BeginInvoke(new Action(() => LoadPage(url, control.ObjectForScripting)));
        }

        private void LoadPage(string url, object objectForScripting)
        {
            var started = new LoadStartedEventArgs(url, "");
            LoadStarted?.Invoke(this, started);
            if (started.Cancel)
                return;
            // The document is built in one step, with its scripts already run, before
            // LoadCommited. Both events then follow back to back, with no ProgressChanged or
            // StatusChanged between them.
            document = new Document(url, Fetch(url), objectForScripting);
            LoadCommited?.Invoke(this, new LoadCommitedEventArgs(url));
            LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
        }

        // A page that cannot be fetched loads as an empty page, as a browser shows its error page
        private static string Fetch(string url)
        {
            try
            {
                using (var response = WebRequest.Create(url).GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                // WebRequest also throws WebException for an HTTP error status such as 404, so the
                // server's own error body is dropped and the page loads empty.
                Console.Error.WriteLine(url + ": " + ex.Message);
                return "";
            }
        }

        // Mono calls Reload whenever a message box disables or enables the form: the page stays as it is
        public void Reload() { }
        public void Reload(ReloadOption option) { }
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        public bool Back() => throw Node.Unsupported();
        public bool Forward() => throw Node.Unsupported();
        public void Home() => throw Node.Unsupported();
        public void Stop() => throw Node.Unsupported();
        public void Go(int index) => throw Node.Unsupported();
        public void Go(int index, bool relative) => throw Node.Unsupported();
        public void Go(string url, LoadFlags flags) => throw Node.Unsupported();
        public int HistoryCount => 0;
    }

    public abstract class Node : INode
    {
        internal static System.Exception Unsupported() => new NotSupportedException();

        public IAttributeCollection Attributes => throw Unsupported();
        public INodeList ChildNodes => throw Unsupported();
        public INode FirstChild => throw Unsupported();
        public INode LastChild => throw Unsupported();
        public INode Next => throw Unsupported();
        public INode Previous => throw Unsupported();
        public INode Parent => throw Unsupported();
        public IDocument Owner => throw Unsupported();
        public string LocalName => throw Unsupported();
        public NodeType Type => throw Unsupported();
        public string Value { get => throw Unsupported(); set => throw Unsupported(); }
        public IntPtr AccessibleObject => throw Unsupported();
        public INode InsertBefore(INode newChild, INode refChild) => throw Unsupported();
        public INode ReplaceChild(INode newChild, INode oldChild) => throw Unsupported();
        public INode RemoveChild(INode child) => throw Unsupported();
        public INode AppendChild(INode child) => throw Unsupported();
        public void FireEvent(string eventName) => throw Unsupported();
        /// <summary>
        /// Handlers given here are dropped, so none of them is ever called.
        /// </summary>
        public void AttachEventHandler(string eventName, EventHandler handler) { }
        public void DetachEventHandler(string eventName, EventHandler handler) { }
        public void AttachEventHandler(string eventName, Delegate handler) { }
        public void DetachEventHandler(string eventName, Delegate handler) { }

        public event NodeEventHandler Click, DoubleClick, KeyDown, KeyPress, KeyUp, MouseDown, MouseEnter,
            MouseLeave, MouseMove, MouseOver, MouseUp, OnFocus, OnBlur;
    }

    public class Document : Node, IDocument
    {
        private readonly Engine engine = new Engine();
        private readonly Element active;

        public Document(string url, string html, object objectForScripting)
        {
            Url = url;
            engine.SetValue("window", engine.Global);
            if (objectForScripting != null)
                engine.SetValue("external", objectForScripting);
            // Only inline script text runs, in order of appearance. A script's src is never
            // fetched, so an external script runs as its empty body. Scripts get only window and
            // external, with no document or other DOM object.
            foreach (Match script in Regex.Matches(html, @"<script[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                engine.Execute(script.Groups[1].Value);
            var autofocus = Regex.Match(html, @"<(\w+)[^>]*\sautofocus\b", RegexOptions.IgnoreCase);
            // Focus is fixed at load: Active is the first tag carrying autofocus, or BODY, and
            // unlike a browser it never follows later focus changes.
            active = new Element(autofocus.Success ? autofocus.Groups[1].Value : "body");
        }

        public string Url { get; }
        public IElement Active => active;

        // A script that fails answers nothing, as in a browser that suppresses script errors
        public string InvokeScript(string script)
        {
            try
            {
                var result = engine.Execute(script).GetCompletionValue();
                var text = result.IsUndefined() ? null : result.ToString();
                Console.Error.WriteLine(script + " -> " + (text ?? "undefined"));
                return text;
            }
            catch (JavaScriptException ex)
            {
                Console.Error.WriteLine(script + " -> " + ex.Message);
                return null;
            }
        }

        public string ActiveLinkColor { get => throw Unsupported(); set => throw Unsupported(); }
        public string Background { get => throw Unsupported(); set => throw Unsupported(); }
        public string BackColor { get => throw Unsupported(); set => throw Unsupported(); }
        public string Charset { get => throw Unsupported(); set => throw Unsupported(); }
        public string Cookie { get => throw Unsupported(); set => throw Unsupported(); }
        public string ForeColor { get => throw Unsupported(); set => throw Unsupported(); }
        public string LinkColor { get => throw Unsupported(); set => throw Unsupported(); }
        public string Title { get => throw Unsupported(); set => throw Unsupported(); }
        public string VisitedLinkColor { get => throw Unsupported(); set => throw Unsupported(); }
        public string Domain => throw Unsupported();
        public IElementCollection Anchors => throw Unsupported();
        public IElementCollection Applets => throw Unsupported();
        public IElementCollection Forms => throw Unsupported();
        public IElementCollection Images => throw Unsupported();
        public IElementCollection Links => throw Unsupported();
        public IElement Body => throw Unsupported();
        public IElement DocumentElement => throw Unsupported();
        public IDocumentType DocType => throw Unsupported();
        public IDOMImplementation Implementation => throw Unsupported();
        public IStylesheetList Stylesheets => throw Unsupported();
        public IWindow Window => throw Unsupported();
        public IAttribute CreateAttribute(string name) => throw Unsupported();
        public IElement CreateElement(string tagName) => throw Unsupported();
        public IElement GetElementById(string id) => throw Unsupported();
        public IElement GetElement(int x, int y) => throw Unsupported();
        public IElementCollection GetElementsByTagName(string name) => throw Unsupported();
        public void Write(string text) => throw Unsupported();

        public event EventHandler LoadStopped;
    }

    public class Element : Node, IElement
    {
        public Element(string tagName)
        {
            TagName = tagName.ToUpperInvariant();
        }

        public string TagName { get; }
        public string InnerText { get; set; } = "";

        public IElementCollection All => throw Unsupported();
        public IElementCollection Children => throw Unsupported();
        public int ClientWidth => throw Unsupported();
        public int ClientHeight => throw Unsupported();
        public int ScrollHeight => throw Unsupported();
        public int ScrollWidth => throw Unsupported();
        public int ScrollLeft { get => throw Unsupported(); set => throw Unsupported(); }
        public int ScrollTop { get => throw Unsupported(); set => throw Unsupported(); }
        public int OffsetHeight => throw Unsupported();
        public int OffsetWidth => throw Unsupported();
        public int OffsetLeft => throw Unsupported();
        public int OffsetTop => throw Unsupported();
        public IElement OffsetParent => throw Unsupported();
        public string InnerHTML { get => throw Unsupported(); set => throw Unsupported(); }
        public string OuterText { get => throw Unsupported(); set => throw Unsupported(); }
        public string OuterHTML { get => throw Unsupported(); set => throw Unsupported(); }
        public string Style { get => throw Unsupported(); set => throw Unsupported(); }
        public int TabIndex { get => throw Unsupported(); set => throw Unsupported(); }
        public bool Disabled { get => throw Unsupported(); set => throw Unsupported(); }
        public Stream ContentStream => throw Unsupported();
        public IElement AppendChild(IElement child) => throw Unsupported();
        public void Blur() => throw Unsupported();
        public void Focus() => throw Unsupported();
        public bool HasAttribute(string name) => throw Unsupported();
        public string GetAttribute(string name) => throw Unsupported();
        public void SetAttribute(string name, string value) => throw Unsupported();
        public IElementCollection GetElementsByTagName(string name) => throw Unsupported();
        public void ScrollIntoView(bool alignWithTop) => throw Unsupported();
    }
}
