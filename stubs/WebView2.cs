/*
 * Stand-in for the WebView2 control, whose Edge renderer cannot run here. It fetches a page without
 * a proxy and shows its address, its text, a button for each <button onclick> and a link for each
 * <a href>; the page's scripts and onclick code run in Jint, where chrome.webview.postMessage raises
 * WebMessageReceived. Navigations, new windows and downloads raise the events the real control does.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2
    {
        readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = System.Drawing.Color.White, ForeColor = System.Drawing.Color.Black };
        Engine script = new Engine();

        internal CoreWebView2(Control view) { view.Controls.Add(page); }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        bool Starting(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            return !e.Cancel;
        }

        public void Navigate(string uri)
        {
            if (!Starting(uri)) return;
            if (!uri.StartsWith("http:") && !uri.StartsWith("https:")) { Show(uri, ""); return; }
            var request = WebRequest.Create(uri);
            request.Proxy = null;
            try
            {
                using (var response = request.GetResponse())
                {
                    string disposition = response.Headers["Content-Disposition"] ?? "";
                    if (disposition.StartsWith("attachment"))
                    {
                        string name = Regex.Match(disposition, "filename=\"?([^\";]+)").Groups[1].Value;
                        var e = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name) };
                        DownloadStarting?.Invoke(this, e);
                        if (e.Cancel) return;
                        Directory.CreateDirectory(Path.GetDirectoryName(e.ResultFilePath));
                        using (var file = File.Create(e.ResultFilePath)) response.GetResponseStream().CopyTo(file);
                        return;
                    }
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) Show(uri, reader.ReadToEnd());
                }
            }
            catch (WebException ex) { Show(uri, WebUtility.HtmlEncode(ex.Message)); }
        }

        internal void NavigateToString(string html)
        {
            string uri = "data:text/html;charset=utf-8," + Uri.EscapeDataString(html);
            if (Starting(uri)) Show(uri, html);
        }

        internal string Execute(string code)
        {
            var value = script.Evaluate(code);
            return value.IsUndefined() ? "null" : new Jint.Native.Json.JsonSerializer(script).Serialize(value).ToString();
        }

        void Show(string uri, string html)
        {
            script = new Engine();
            script.SetValue("__post", new Action<string>(json => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = uri, WebMessageAsJson = json })));
            script.SetValue("__href", uri).SetValue("__hash", uri.Contains("#") ? uri.Substring(uri.IndexOf('#')) : "");
            script.Execute("var chrome={webview:{postMessage:function(x){__post(JSON.stringify(x));}}},location={href:__href,hash:__hash};");
            page.Controls.Clear();
            page.Controls.Add(new Label { Text = uri, Width = 900, AutoEllipsis = true, ForeColor = System.Drawing.Color.DimGray });
            string text = Regex.Replace(html, "<(script|style|title|button|a)\\b.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(Regex.Replace(text, "</?(p|div|h\\d|li|tr|br|table|section)\\b[^>]*>", "\n"), "<[^>]*>", " ");
            text = string.Join("\n", WebUtility.HtmlDecode(text).Split('\n').Select(line => Regex.Replace(line, "\\s+", " ").Trim()).Where(line => line.Length > 0));
            page.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(900, 0), RightToLeft = RightToLeft.Yes });
            foreach (Match m in Regex.Matches(html, "<button\\b[^>]*onclick=\"([^\"]*)\"[^>]*>(.*?)</button>", RegexOptions.Singleline))
            {
                string code = WebUtility.HtmlDecode(m.Groups[1].Value);
                var button = new Button { Text = WebUtility.HtmlDecode(m.Groups[2].Value.Trim()), AutoSize = true };
                button.Click += delegate { script.Execute(code); };
                page.Controls.Add(button);
            }
            foreach (Match m in Regex.Matches(html, "<a\\b[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.Singleline))
            {
                string target = new Uri(new Uri(uri), WebUtility.HtmlDecode(m.Groups[1].Value)).AbsoluteUri;
                bool blank = m.Value.Contains("target=\"_blank\"");
                var link = new LinkLabel { Text = WebUtility.HtmlDecode(m.Groups[2].Value.Trim()), AutoSize = true };
                link.LinkClicked += delegate
                {
                    if (blank) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target });
                    else Navigate(target);
                };
                page.Controls.Add(link);
            }
            foreach (Match m in Regex.Matches(html, "<script\\b[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                script.Execute(m.Groups[1].Value);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        public void NavigateToString(string html) { CoreWebView2.NavigateToString(html); }

        public Task<string> ExecuteScriptAsync(string script) { return Task.FromResult(CoreWebView2.Execute(script)); }
    }
}
