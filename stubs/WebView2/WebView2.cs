// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms / .Core): the real one needs
// the Edge WebView2 runtime, absent here. This one fetches the page over HTTP and shows its address
// and text; a text box + button post a web message as the page would. It has no script engine:
// scripts handed to ExecuteScriptAsync are listed in the control and give "null".
using System;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Imitates the WebView2 control in WinForms: the control stacks an address box, a page box, a
    /// script list and a message bar, and makes its CoreWebView2 on first use; that core fetches
    /// each page with one shared HttpClient, shows it as plain text and raises NavigationCompleted
    /// on the UI thread, while the bar's button raises WebMessageReceived.
    /// CoreWebView2CreationProperties carries nothing.
    /// </summary>
    public class CoreWebView2CreationProperties
    {
    }

    public class WebView2 : Control
    {
        private readonly TextBox _address = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        private readonly TextBox _page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
        private readonly TextBox _scripts = new TextBox { Dock = DockStyle.Bottom, Height = 80, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox _message = new TextBox { Dock = DockStyle.Fill };
        private readonly Button _post = new Button { Text = "发送页面消息", Dock = DockStyle.Right, Width = 110 };
        private Uri _source;

        public WebView2()
        {
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            bar.Controls.Add(_message);
            bar.Controls.Add(_post);
            _post.Click += (s, e) =>
            {
                if (CoreWebView2 != null) CoreWebView2.PostMessageFromPage(_message.Text);
            };
            Controls.Add(_page);
            Controls.Add(_address);
            Controls.Add(bar);
            Controls.Add(_scripts);
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        /// <summary>
        /// Only stored: changing it rescales nothing, unlike the real control, which zooms the
        /// page.
        /// </summary>
        public double ZoomFactor { get; set; } = 1;

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>内核尚未创建时，设置 Source 会先创建内核再导航</summary>
        public Uri Source
        {
            get { return CoreWebView2 != null && CoreWebView2.Source != null ? new Uri(CoreWebView2.Source) : _source; }
            set
            {
                _source = value;
                if (CoreWebView2 == null) EnsureCoreWebView2Async();
                CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        /// <summary>
        /// Finishes at once and never reads CreationProperties, whereas the real control creates
        /// its browser environment asynchronously from them.
        /// </summary>
        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void ShowPage(string address, string text)
        {
            _address.Text = address;
            _page.Text = text;
        }

        internal void ShowScript(string script)
        {
            _scripts.AppendText(script + Environment.NewLine);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            _view = view;
        }

        public string Source { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>取页面（HTTP GET），显示地址与正文，然后触发 NavigationCompleted</summary>
        public async void Navigate(string uri)
        {
            Uri parsed;
            // 同浏览器一样给出规范化地址
            if (Uri.TryCreate(uri, UriKind.Absolute, out parsed)) uri = parsed.AbsoluteUri;
            Source = uri;
            _view.ShowPage(uri, "加载中…");
            bool ok;
            string text;
            try
            {
                using (var resp = await Http.GetAsync(uri).ConfigureAwait(false))
                {
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    ok = resp.IsSuccessStatusCode;
                    text = (ok ? "" : "HTTP " + (int)resp.StatusCode + Environment.NewLine) + HtmlToText(body);
                }
            }
            catch (Exception ex)
            {
                ok = false;
                text = "无法打开页面：" + ex.Message;
            }
            // 回到控件所在的 UI 线程再显示并触发事件
            Action done = () =>
            {
                if (Source != uri) return; // 已导航到别处
                _view.ShowPage(uri, text);
                var h = NavigationCompleted;
                if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs(ok));
            };
            if (_view.InvokeRequired) _view.BeginInvoke(done);
            else done();
        }

        public void Reload()
        {
            if (Source != null) Navigate(Source);
        }

        /// <summary>无脚本引擎：列出脚本，结果为 "null"</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            _view.ShowScript(javaScript);
            return Task.FromResult("null");
        }

        internal void PostMessageFromPage(string message)
        {
            var h = WebMessageReceived;
            if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message));
        }

        private static string HtmlToText(string html)
        {
            var title = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var s = Regex.Replace(html, "<(script|style|title)[^>]*>.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            s = Regex.Replace(s, "<br\\s*/?>|</(p|div|h\\d|li|tr)>", "\n", RegexOptions.IgnoreCase);
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]+>", ""));
            s = Regex.Replace(s, "[ \\t]+", " ");
            s = Regex.Replace(s, "\\s*\\n\\s*", "\r\n").Trim();
            return title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) + "\r\n\r\n" + s : s;
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message)
        {
            Source = source;
            _message = message;
        }

        public string Source { get; }

        public string TryGetWebMessageAsString()
        {
            return _message;
        }
    }
}
