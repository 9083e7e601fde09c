// Plain stand-in for Microsoft's WebView2 control, whose runtime (Microsoft Edge) needs Windows; the
// build compiles it where Windows is missing. It holds only what Manager.cs calls. No script, no
// rendering, no windows of its own: the view shows a page's address, HTTP status, text and links, and
// a click on one of those links acts as a user's click would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal readonly Label Page = new Label { Dock = DockStyle.Fill, Padding = new Padding(8) };
        internal readonly FlowLayoutPanel Links = new FlowLayoutPanel { Height = 45, Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(Page);
            Controls.Add(Links);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored here, and CoreWebView2 is set before the task returns.
        /// WebView2, unlike this stub, starts its browser process with that environment's folders
        /// and finishes later.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        public void Reload()
        {
            CoreWebView2.Load(CoreWebView2.Address);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2Cookie
    {
        internal string Name, Value, Domain, Path;
        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
        public CoreWebView2CookieSameSiteKind SameSite { get; set; }
        // A session cookie never expires here.
        public DateTime Expires { get; set; } = DateTime.MaxValue;
    }

    public class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> cookies = new List<CoreWebView2Cookie>();

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path)
        {
            return new CoreWebView2Cookie { Name = name, Value = value, Domain = domain, Path = path };
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            cookies.Add(cookie);
        }

        public void DeleteAllCookies()
        {
            cookies.Clear();
        }

        internal string Header(Uri uri)
        {
            // Cookies marked Secure are also sent over plain http here, unlike WebView2, which
            // sends them only over secure connections.
            return string.Join("; ", cookies.Where(c => (uri.Host == c.Domain || uri.Host.EndsWith("." + c.Domain)) && uri.AbsolutePath.StartsWith(c.Path) && c.Expires > DateTime.UtcNow).Select(c => c.Name + "=" + c.Value));
        }
    }

    public class CoreWebView2
    {
        /// <summary>
        /// Cookies that responses set are never stored here, so only cookies added through
        /// CookieManager are sent. WebView2 keeps the cookies that pages set.
        /// </summary>
        private static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false });
        private readonly WebView2 view;
        private int loads;
        internal string Address = "about:blank";

        internal CoreWebView2(WebView2 view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        // Raised by no page here: the stand-in runs no script.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        public void Navigate(string uri)
        {
            Go(uri, false);
        }

        private void Go(string uri, bool user)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = user };
            NavigationStarting?.Invoke(this, e);
            if (!e.Cancel) Load(uri);
        }

        // Shows the page, unless another load started while it was fetched.
        internal async void Load(string uri)
        {
            int load = ++loads;
            Address = uri;
            string status = "", html = "";
            if (uri != "about:blank")
            {
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    string cookie = CookieManager.Header(request.RequestUri);
                    if (cookie != "") request.Headers.Add("Cookie", cookie);
                    HttpResponseMessage response = await http.SendAsync(request);
                    status = (int)response.StatusCode + " " + response.ReasonPhrase;
                    html = await response.Content.ReadAsStringAsync();
                }
                catch (Exception error)
                {
                    status = error.Message;
                }
                if (load != loads) return;
            }
            string text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), @"\s+", " ")).Trim();
            view.Page.Text = uri == "about:blank" ? "" : uri + "\r\n" + status + "\r\n" + text;
            view.Links.Controls.Clear();
            foreach (Match link in Regex.Matches(html, "<a ([^>]*)>(.*?)</a>", RegexOptions.Singleline))
            {
                string target = new Uri(new Uri(uri), WebUtility.HtmlDecode(Regex.Match(link.Groups[1].Value, "href=\"([^\"]*)\"").Groups[1].Value)).AbsoluteUri;
                bool blank = link.Groups[1].Value.Contains("target=\"_blank\"");
                Button button = new Button { Text = WebUtility.HtmlDecode(link.Groups[2].Value), AutoSize = true, FlatStyle = FlatStyle.Flat };
                button.Click += (s, e) =>
                {
                    // Nothing opens here when no handler sets Handled, unlike WebView2, which then
                    // opens the page in a new popup window.
                    if (blank) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target, IsUserInitiated = true });
                    else Go(target, true);
                };
                view.Links.Controls.Add(button);
            }
        }
    }
}
