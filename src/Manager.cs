/*
 * Hosts the portal's admin pages in an embedded WebView2 browser that may only stay on the HTTPS
 * host held in Base, with a sidebar of buttons that open admin paths once signed in. Sign-in goes
 * through an HttpClient that posts to a desktop login endpoint; on success, the cookies it
 * received are copied into the WebView2 cookie store so the browser shares that session. A
 * 30-second timer then polls a status endpoint with the same client and shows counts in the
 * footer, and a 401 or 403 response ends the session. The authenticated flag gates navigation,
 * reload and polling. SignIn, Logout and Authenticate each rebuild the client through NewClient so
 * that no cookies carry over between sessions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class Manager : Form
{
    private const string Base = "https://portal.example";
    private readonly WebView2 browser = new WebView2();
    /// <summary>
    /// Replaced together with the client in NewClient; Authenticate reads it after a successful
    /// login to copy the session cookies into the browser.
    /// </summary>
    private CookieContainer cookies;
    private HttpClient client;
    private readonly Label status = new Label();
    private readonly Label account = new Label();
    private readonly Timer poll = new Timer();
    /// <summary>
    /// authenticated gates the sidebar, reload and polling; busy stops a timer tick from starting a
    /// second status request while one is still pending.
    /// </summary>
    private bool authenticated, busy;
    private string activeEmail = "";
    private readonly FlowLayoutPanel navigation = new FlowLayoutPanel();

    public Manager()
    {
        Text = "VELDETRA Desktop Manager";
        Size = new Size(1350, 900);
        MinimumSize = new Size(1020, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(243, 240, 233);
        Font = new Font("Segoe UI", 10F);
        Panel header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.FromArgb(34, 40, 32) };
        header.Controls.Add(new Label { Text = "VELDETRA  /  DESKTOP MANAGER", ForeColor = Color.White, Font = new Font("Segoe UI", 15F), Location = new Point(25, 22), AutoSize = true });
        account.ForeColor = Color.FromArgb(215, 204, 181);
        account.Location = new Point(550, 27);
        account.Size = new Size(650, 25);
        header.Controls.Add(account);
        Controls.Add(header);
        navigation.AutoScroll = true;
        navigation.Dock = DockStyle.Left;
        navigation.Width = 218;
        navigation.FlowDirection = FlowDirection.TopDown;
        navigation.WrapContents = false;
        navigation.Padding = new Padding(15, 22, 15, 10);
        navigation.BackColor = Color.FromArgb(232, 232, 221);
        Controls.Add(navigation);
        AddLink("Genel panel", "/admin/yonetim");
        AddLink("Siparişler ve talepler", "/admin/siparisler");
        AddLink("Özel teklif oluştur", "/admin/teklifolustur");
        AddLink("Hizmet kataloğu", "/admin/urunler");
        AddLink("Projeler", "/admin/icerikler?type=project");
        AddLink("Blog", "/admin/icerikler?type=blog");
        AddLink("Life", "/admin/icerikler?type=life");
        AddLink("Banka / ödeme ayarları", "/admin/ayarlar");
        AddLink("Üyeler / yetkiler", "/admin/yonetim?tab=users");
        AddLink("Ziyaretçi raporları", "/admin/yonetim?tab=visits");
        AddLink("Denetim kayıtları", "/admin/yonetim?tab=audit");
        Button refresh = MakeButton("Ekranı yenile");
        refresh.Click += (s, e) => { if (authenticated) browser.Reload(); };
        navigation.Controls.Add(refresh);
        Button relogin = MakeButton("Yeniden giriş");
        relogin.Click += async (s, e) => await SignIn(false);
        navigation.Controls.Add(relogin);
        Button forget = MakeButton("Kaydedilen hesabı unut");
        // Clears the stored credentials first, then ends the session in this window.
        forget.Click += async (s, e) => { Credentials.Forget(); await Logout(); MessageBox.Show(this, "Kaydedilen giriş bilgileri kaldırıldı.", "VELDETRA"); };
        navigation.Controls.Add(forget);
        Button logout = MakeButton("Çıkış yap");
        logout.Click += async (s, e) => await Logout();
        navigation.Controls.Add(logout);
        Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Color.FromArgb(222, 225, 211) };
        status.Dock = DockStyle.Fill;
        status.Padding = new Padding(15, 8, 0, 0);
        status.Font = new Font("Segoe UI", 9F);
        status.Text = "Güvenli bağlantı hazırlanıyor…";
        footer.Controls.Add(status);
        Controls.Add(footer);
        browser.Dock = DockStyle.Fill;
        Controls.Add(browser);
        // Removes the docked controls added above so they can be placed in the table layout below,
        // which overrides their earlier docking.
        Controls.Clear();
        // Two columns by three rows: the header spans the 74 px top row, the 218 px navigation
        // column sits left of the browser, and the footer spans the 34 px bottom row.
        TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty, Padding = Padding.Empty };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 218));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        header.Dock = DockStyle.Fill;
        header.Margin = Padding.Empty;
        navigation.Dock = DockStyle.Fill;
        navigation.Margin = Padding.Empty;
        footer.Dock = DockStyle.Fill;
        footer.Margin = Padding.Empty;
        browser.Dock = DockStyle.Fill;
        browser.Margin = Padding.Empty;
        shell.Controls.Add(header, 0, 0);
        shell.SetColumnSpan(header, 2);
        shell.Controls.Add(navigation, 0, 1);
        shell.Controls.Add(browser, 1, 1);
        shell.Controls.Add(footer, 0, 2);
        shell.SetColumnSpan(footer, 2);
        Controls.Add(shell);
        // Creates the first client so that FormClosed and RefreshStatus always have one to use.
        NewClient();
        poll.Interval = 30000;
        poll.Tick += async (s, e) => await RefreshStatus();
        // Setup runs on Shown, so the window is visible before WebView2 starts and before the
        // login dialog opens with this form as its owner.
        Shown += async (s, e) => await Initialize();
        // The timer is stopped before the client is disposed, so no later tick uses a disposed
        // client.
        FormClosed += (s, e) => { poll.Stop(); client.Dispose(); };
    }

    private Button MakeButton(string text)
    {
        return new Button { Text = text, Width = 185, Height = 37, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(243, 240, 233), ForeColor = Color.FromArgb(34, 40, 32), Margin = new Padding(0, 0, 0, 8), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(9, 0, 0, 0), Font = new Font("Segoe UI", 9F) };
    }

    private void AddLink(string title, string path)
    {
        Button button = MakeButton(title);
        // Navigation happens only when signed in; by then CoreWebView2 exists, because
        // Authenticate has already used it.
        button.Click += (s, e) => { if (authenticated) browser.CoreWebView2.Navigate(Base + path); };
        navigation.Controls.Add(button);
    }

    private void NewClient()
    {
        // The old client is disposed and a new cookie container is made, so cookies from an
        // earlier session are dropped.
        if (client != null) client.Dispose();
        cookies = new CookieContainer();
        // Redirects are not followed, so a 3xx reply counts as a failure: Authenticate returns
        // false and RefreshStatus throws into its catch.
        client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseCookies = true, AllowAutoRedirect = false });
        client.Timeout = TimeSpan.FromSeconds(25);
        client.DefaultRequestHeaders.Add("X-Veldetra-Desktop", "IxneRix/1");
    }

    private async Task Initialize()
    {
        try
        {
            Directory.CreateDirectory(Credentials.Folder);
            // The browser profile lives in a WebView subfolder of Credentials.Folder, which is
            // created on the previous line.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Credentials.Folder, "WebView"), null);
            await browser.EnsureCoreWebView2Async(environment);
            browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Every permission request from a page is denied.
            browser.CoreWebView2.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
            browser.CoreWebView2.NavigationStarting += (s, e) =>
            {
                Uri uri;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)) { e.Cancel = true; return; }
                // about: pages pass, so the about:blank navigations used when a session is cleared
                // still work.
                if (uri.Scheme == "about") return;
                if (uri.Scheme != "https" || uri.Host != "portal.example")
                {
                    e.Cancel = true;
                    if (e.IsUserInitiated && uri.Scheme == "https") OpenExternal(uri.AbsoluteUri);
                }
            };
            browser.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                // No popup window is ever created. Portal links load in the main view, and only
                // user-initiated HTTPS links are acted on.
                e.Handled = true;
                Uri uri;
                if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.Scheme == "https")
                {
                    if (uri.Host == "portal.example") browser.CoreWebView2.Navigate(uri.AbsoluteUri); else OpenExternal(uri.AbsoluteUri);
                }
            };
            // An exception from sign-in lands in the same catch below, so it also shows the
            // runtime message.
            await SignIn(true);
        }
        catch (Exception)
        {
            status.Text = "WebView2 başlatılamadı. Microsoft Edge WebView2 Runtime kurulu olmalı.";
            MessageBox.Show(this, "Microsoft Edge WebView2 Runtime gerekli. İndirme sayfasındaki Microsoft bağlantısını kullanabilirsiniz.", "VELDETRA Desktop Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void OpenExternal(string uri)
    {
        // Shell execution hands the URL to the system's default handler; any failure only updates
        // the status text.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { status.Text = "Bağlantı açılamadı."; }
    }

    private async Task<bool> Authenticate(string email, string password)
    {
        try
        {
            // A fresh client per attempt means the container afterwards holds only cookies from
            // this login response.
            NewClient();
            HttpResponseMessage response = await client.PostAsync(Base + "/api/desktop-login", new FormUrlEncodedContent(new Dictionary<string, string> { { "email", email }, { "password", password } }));
            if (!response.IsSuccessStatusCode) return false;
            string json = await response.Content.ReadAsStringAsync();
            var result = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // The reply must contain an "authenticated" key set to true. If the value is not a
            // bool, the cast throws and the catch returns false.
            if (!result.ContainsKey("authenticated") || !(bool)result["authenticated"]) return false;
            // Old browser cookies are cleared before the new session's cookies are copied in.
            browser.CoreWebView2.CookieManager.DeleteAllCookies();
            foreach (Cookie cookie in cookies.GetCookies(new Uri(Base)))
            {
                // Each cookie is re-created for the portal host and marked HttpOnly, Secure and
                // Lax, whatever attributes the server sent.
                CoreWebView2Cookie native = browser.CoreWebView2.CookieManager.CreateCookie(cookie.Name, cookie.Value, "portal.example", cookie.Path);
                native.IsHttpOnly = true;
                native.IsSecure = true;
                native.SameSite = CoreWebView2CookieSameSiteKind.Lax;
                // DateTime.MinValue means the cookie had no expiry, so it is left without one and
                // stays a session cookie in the browser.
                if (cookie.Expires != DateTime.MinValue) native.Expires = cookie.Expires.ToUniversalTime();
                browser.CoreWebView2.CookieManager.AddOrUpdateCookie(native);
            }
            // Signed-in state is set only after the cookies are in place, so sidebar navigation
            // carries the session.
            authenticated = true;
            activeEmail = email;
            account.Text = email;
            browser.CoreWebView2.Navigate(Base + "/admin/siparisler");
            poll.Start();
            // Fills the footer right away instead of waiting 30 seconds for the first tick.
            await RefreshStatus();
            return true;
        }
        catch
        {
            // Network errors, the 25-second timeout and bad JSON all end here; authenticated stays
            // false unless it was already set above.
            return false;
        }
    }

    private async Task SignIn(bool auto)
    {
        // Any current session is torn down before credentials are tried or the dialog is shown.
        poll.Stop();
        authenticated = false;
        account.Text = "Giriş yapılmadı";
        if (browser.CoreWebView2 != null)
        {
            browser.CoreWebView2.CookieManager.DeleteAllCookies();
            browser.CoreWebView2.Navigate("about:blank");
        }
        NewClient();
        Credentials saved = Credentials.Read();
        // Only the startup call (auto true) logs in silently; the re-login button always shows the
        // dialog, which still receives any saved credentials.
        if (auto && saved != null)
        {
            status.Text = "Kaydedilen yönetici hesabıyla giriş yapılıyor…";
            // On success the dialog is skipped; on failure control falls through to it.
            if (await Authenticate(saved.Email, saved.Password)) return;
        }
        using (var dialog = new LoginDialog(saved))
        {
            dialog.SignIn.Click += async (s, e) =>
            {
                // The button is disabled while the request runs, to stop double submission, and is
                // enabled again only on failure.
                dialog.SignIn.Enabled = false;
                dialog.Message.Text = "Giriş doğrulanıyor…";
                bool ok = await Authenticate(dialog.Email.Text.Trim(), dialog.Password.Text);
                if (ok)
                {
                    // Credentials are stored only after a successful login; leaving Remember
                    // unchecked removes any that were saved earlier.
                    if (dialog.Remember.Checked) Credentials.Save(dialog.Email.Text.Trim(), dialog.Password.Text); else Credentials.Forget();
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
                else
                {
                    dialog.Message.Text = "Giriş doğrulanamadı. Bilgilerinizi ve bağlantınızı kontrol edin.";
                    dialog.SignIn.Enabled = true;
                }
            };
            // ShowDialog blocks until the dialog closes; closing it without success leaves a hint
            // to use the re-login button.
            if (dialog.ShowDialog(this) != DialogResult.OK) status.Text = "Giriş yapılmadı. Yeniden giriş düğmesini kullanabilirsiniz.";
        }
    }

    private async Task Logout()
    {
        poll.Stop();
        authenticated = false;
        activeEmail = "";
        account.Text = "Giriş yapılmadı";
        if (browser.CoreWebView2 != null)
        {
            browser.CoreWebView2.CookieManager.DeleteAllCookies();
            browser.CoreWebView2.Navigate("about:blank");
        }
        // The new client starts with an empty cookie container, so the old session cannot be
        // reused by polling.
        NewClient();
        status.Text = "Bu uygulamadaki oturum kapatıldı.";
        await Task.FromResult(0);
    }

    private async Task RefreshStatus()
    {
        // Skips the request when signed out or when an earlier request is still running.
        if (!authenticated || busy) return;
        busy = true;
        try
        {
            HttpResponseMessage response = await client.GetAsync(Base + "/api/desktop-status");
            // 401 or 403 ends the session in the app and clears the browser, but keeps the client;
            // a later SignIn builds a new one.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                authenticated = false;
                poll.Stop();
                status.Text = "Oturum sona erdi veya yetkiniz değişti. Yeniden giriş yapın.";
                browser.CoreWebView2.CookieManager.DeleteAllCookies();
                browser.CoreWebView2.Navigate("about:blank");
                return;
            }
            // Any other non-2xx status throws into the catch, which keeps the session and shows a
            // connection message.
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync();
            var data = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            // Expects the keys pending, cancellations and payments. A missing key throws and is
            // caught, so the footer then shows the connection message instead. The time is local,
            // in 24-hour HH:mm:ss form.
            status.Text = "Bekleyen sipariş: " + data["pending"] + "   |   İptal talebi: " + data["cancellations"] + "   |   Havale kontrolü: " + data["payments"] + "   |   Son kontrol: " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch
        {
            status.Text = "Bağlantı kurulamadı. Ekrandaki veriler son yüklemedendir; yenilemeyi deneyin.";
        }
        finally { busy = false; }
    }
}
