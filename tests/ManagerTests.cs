/*
 * Runs Manager as a real window on the test thread and checks its labels, sidebar and view through
 * private fields read by reflection. Every wait pumps the message loop until a condition holds or
 * a time limit passes. A timer answers modal dialogs from inside their own loop. Dispose closes
 * the window, restores the portal's data file and deletes the saved account, so each test starts
 * from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Drives Manager as a user would, against the portal stand-in that .ci/run starts on a copy of its data
// file (PORTAL_DATA). The saved account is the tests' own.
public sealed class ManagerTests : IDisposable
{
    /// <summary>
    /// Email and Good must match an admin account in the portal data; the polling test finds that
    /// account by its password and admin text.
    /// </summary>
    const string Base = "https://portal.example", Email = "yonetici@portal.example", Good = "Yonetici2026!";
    const string Error = "Giriş doğrulanamadı. Bilgilerinizi ve bağlantınızı kontrol edin.";
    /// <summary>
    /// Original is read once, when the class loads. It is written back after every test and is the
    /// base that Change edits.
    /// </summary>
    static readonly string Data = Environment.GetEnvironmentVariable("PORTAL_DATA"), Original = File.ReadAllText(Data);
    Manager form;
    Timer watch;

    static ManagerTests()
    {
        // Points the per-user data folder at a new, empty temporary folder on systems where
        // LocalApplicationData follows XDG_DATA_HOME. The tests' saved account then lives there
        // alone, which the plain-text test relies on when it expects a single file.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
    }

    public void Dispose()
    {
        watch?.Stop();
        form?.Close();
        form?.Dispose();
        File.WriteAllText(Data, Original);
        Credentials.Forget();
    }

    static void Pump(double seconds, Func<bool> done = null)
    {
        // Each round handles pending messages, so timers, posted continuations and clicks run.
        // Rounds are 20 ms apart, and the loop stops early once done returns true.
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end && !(done?.Invoke() ?? false); Thread.Sleep(20)) Application.DoEvents();
    }

    static void Until(Func<bool> done)
    {
        // The condition is checked once more after the wait, so one still false after 20 seconds
        // fails the test.
        Pump(20, done);
        Assert.True(done());
    }

    // Acts on the next window other than Manager that shows, from inside its modal loop.
    void When<T>(Action<T> act) where T : Form
    {
        // A WinForms timer ticks through the message loop, so it still fires while ShowDialog runs
        // its own loop and blocks the code that opened the dialog.
        watch = new Timer { Interval = 50 };
        watch.Tick += (s, e) =>
        {
            T window = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f != form);
            if (window == null) return;
            // The timer is stopped before act runs, because act may pump messages itself and a
            // later tick would otherwise enter it again.
            watch.Stop();
            act(window);
        };
        watch.Start();
    }

    void Open()
    {
        // Set before Manager is built, so continuations of its awaits return to this thread
        // through the loop that Pump runs.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form = new Manager();
        form.Show();
    }

    void SignedIn()
    {
        Credentials.Save(Email, Good);
        Open();
        Until(() => Status.StartsWith("Bekleyen sipariş") && Page.Contains("Oturum: " + Email));
    }

    /// <summary>
    /// GetField returns null for a renamed field, and the test then fails with an exception.
    /// </summary>
    T Field<T>(string name) => (T)typeof(Manager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    string Status => Field<Label>("status").Text;
    string Account => Field<Label>("account").Text;
    WebView2 View => Field<WebView2>("browser");
    string Page => View.Page.Text;
    Button[] Sidebar => Field<FlowLayoutPanel>("navigation").Controls.OfType<Button>().ToArray();
    void Click(string text) => Sidebar.Single(b => b.Text == text).PerformClick();
    void Follow(string text) => View.Links.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
    /// <summary>
    /// Always edits the untouched text, so each call replaces any earlier change instead of adding
    /// to it.
    /// </summary>
    static void Change(string from, string to) => File.WriteAllText(Data, Original.Replace(from, to));

    [Fact]
    public void StartShowsTheWindowAndClosingTheDialogLeavesNobodySignedIn()
    {
        Credentials.Forget();
        bool empty = false;
        When<LoginDialog>(dialog => { empty = dialog.Email.Text == "" && !dialog.Remember.Checked; dialog.Close(); });
        Open();
        Until(() => Status.StartsWith("Giriş yapılmadı."));
        Assert.True(empty);
        Assert.Equal("Giriş yapılmadı", Account);
        Assert.Equal(15, Sidebar.Length);
        Assert.True(View.Visible && Field<Label>("status").Visible && Field<Label>("account").Visible);
        Click("Genel panel");
        Pump(1);
        Assert.Equal("", Page);
    }

    [Fact]
    public void SignsInAtStartWithTheSavedAccount()
    {
        bool dialog = false;
        When<LoginDialog>(d => { dialog = true; d.Close(); });
        SignedIn();
        Assert.False(dialog);
        Assert.Equal(Email, Account);
        // These counts hold only for the orders in the unchanged data file.
        Assert.StartsWith("Bekleyen sipariş: 2   |   İptal talebi: 1   |   Havale kontrolü: 1   |   Son kontrol: ", Status);
        Assert.StartsWith(Base + "/admin/siparisler\r\n200 OK", Page);
    }

    [Fact]
    public void DialogShowsErrorsUntilASignInWorksAndRemembersOnlyWhenChecked()
    {
        Credentials.Save(Email, "yanlış");
        var seen = new List<string>();
        When<LoginDialog>(dialog =>
        {
            seen.Add(dialog.Email.Text + " " + dialog.Password.Text + " " + dialog.Remember.Checked);
            // A wrong password and an empty one must each give the same message. Each attempt
            // waits until SignIn is enabled again before the message is read.
            foreach (string password in new[] { "yanlış", "" })
            {
                dialog.Password.Text = password;
                dialog.SignIn.PerformClick();
                Until(() => dialog.SignIn.Enabled);
                seen.Add(dialog.Message.Text);
            }
            dialog.Password.Text = Good;
            dialog.Remember.Checked = false;
            dialog.SignIn.PerformClick();
        });
        Open();
        Until(() => Status.StartsWith("Bekleyen sipariş") && Application.OpenForms.Count == 1);
        Assert.Equal(new[] { Email + " yanlış True", Error, Error }, seen);
        Assert.Equal(Email, Account);
        // Remember was cleared, so the earlier saved account must be gone, not replaced.
        Assert.Null(Credentials.Read());
        When<LoginDialog>(dialog =>
        {
            // The leading space checks that the email is trimmed, since the saved email is
            // expected without it.
            dialog.Email.Text = " " + Email;
            dialog.Password.Text = Good;
            dialog.Remember.Checked = true;
            dialog.SignIn.PerformClick();
        });
        Click("Yeniden giriş");
        Until(() => Status.StartsWith("Bekleyen sipariş") && Application.OpenForms.Count == 1);
        Assert.Equal(Email + " " + Good, Credentials.Read().Email + " " + Credentials.Read().Password);
    }

    [Fact]
    public void PageLinksOpenTheirPortalPagesWithTheSession()
    {
        SignedIn();
        string[] paths = { "/admin/yonetim", "/admin/siparisler", "/admin/teklifolustur", "/admin/urunler", "/admin/icerikler?type=project", "/admin/icerikler?type=blog", "/admin/icerikler?type=life", "/admin/ayarlar", "/admin/yonetim?tab=users", "/admin/yonetim?tab=visits", "/admin/yonetim?tab=audit" };
        for (int i = 0; i < paths.Length; i++)
        {
            Sidebar[i].PerformClick();
            // Buttons are matched to paths by position, so the first eleven sidebar buttons must
            // keep this order.
            Until(() => Page.StartsWith(Base + paths[i] + "\r\n200 OK") && Page.Contains("Oturum: " + Email));
        }
    }

    [Fact]
    public void RefreshReloadsThePage()
    {
        SignedIn();
        // The page has to be fetched again, because the portal reads the data file on each
        // request.
        Change("Deniz Yılmaz", "Deniz Kara");
        Click("Ekranı yenile");
        Until(() => Page.Contains("Deniz Kara"));
    }

    [Fact]
    public void PollingShowsNewCountsGoesOnAfterAFailureAndStopsWhenAdminRightsAreGone()
    {
        SignedIn();
        Timer poll = Field<Timer>("poll");
        Assert.True(poll.Enabled && poll.Interval == 30000);
        poll.Interval = 200;
        // Turns the one cancellation into a pending order, so the counts go from 2 and 1 to 3 and
        // 0.
        Change("\"cancellation\"", "\"pending\"");
        Until(() => Status.StartsWith("Bekleyen sipariş: 3   |   İptal talebi: 0   |   Havale kontrolü: 1"));
        // Broken JSON makes the portal fail every request, and polling must report it and keep
        // going.
        File.WriteAllText(Data, "{");
        Until(() => Status.StartsWith("Bağlantı kurulamadı."));
        // Valid data with the admin flag off keeps the session known but makes the status call
        // answer 403. Polling must then stop and clear the view.
        Change("\"Yonetici2026!\", \"admin\": true", "\"Yonetici2026!\", \"admin\": false");
        Until(() => Status.StartsWith("Oturum sona erdi") && Page == "");
        Assert.False(poll.Enabled);
    }

    [Fact]
    public void LogoutEndsTheSessionAndKeepsTheSavedAccount()
    {
        SignedIn();
        Click("Çıkış yap");
        Assert.Equal("Giriş yapılmadı", Account);
        Assert.Equal("Bu uygulamadaki oturum kapatıldı.", Status);
        Assert.Equal(0, Field<CookieContainer>("cookies").Count);
        Until(() => Page == "");
        Assert.Equal(Good, Credentials.Read().Password);
    }

    [Fact]
    public void ForgetRemovesTheSavedAccountSignsOutAndSaysSo()
    {
        SignedIn();
        string caption = null;
        When<Form>(box => { caption = box.Text; box.Close(); });
        Click("Kaydedilen hesabı unut");
        Assert.Equal("VELDETRA", caption);
        Assert.Null(Credentials.Read());
        Assert.Equal("Giriş yapılmadı", Account);
        Assert.Equal("Bu uygulamadaki oturum kapatıldı.", Status);
    }

    [Fact]
    public void ViewKeepsPortalLinksSendsOthersToTheSystemBrowserAndBlocksTheRest()
    {
        SignedIn();
        // Mono's shell execute opens no URL, so the hand-over to the system browser ends in this message.
        Follow("Dış bağlantı");
        Assert.Equal("Bağlantı açılamadı.", Status);
        Assert.StartsWith(Base + "/admin/siparisler", Page);
        Follow("Genel panel");
        Until(() => Page.StartsWith(Base + "/admin/yonetim\r\n200 OK"));
        Click("Siparişler ve talepler");
        Until(() => Page.Contains("Dış bağlantı"));
        Follow("Katalog (yeni pencere)");
        Until(() => Page.StartsWith(Base + "/admin/urunler\r\n200 OK"));
        Assert.Single(Application.OpenForms);
        // Plain http to the portal host must be refused, so the page stays on the last portal
        // address.
        View.CoreWebView2.Navigate("http://portal.example/admin/yonetim");
        Pump(1);
        Assert.StartsWith(Base + "/admin/urunler", Page);
        var permission = new CoreWebView2PermissionRequestedEventArgs();
        ((EventHandler<CoreWebView2PermissionRequestedEventArgs>)typeof(CoreWebView2).GetField("PermissionRequested", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(View.CoreWebView2))(null, permission);
        Assert.Equal(CoreWebView2PermissionState.Deny, permission.State);
    }

    [Fact]
    public void SavedAccountIsReadBackAndNeverStoredInPlainText()
    {
        const string password = " gizli şifre ĞÜŞİ ı ";
        Credentials.Save("a@portal.example", password);
        Credentials saved = Credentials.Read();
        Assert.Equal("a@portal.example" + password, saved.Email + saved.Password);
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Credentials.Folder);
        string file = Directory.GetFiles(Credentials.Folder).Single();
        string raw = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(file));
        Assert.DoesNotContain("gizli", raw);
        // The word is searched for as single-byte text and as UTF-16, so it must not appear in
        // either plain form.
        Assert.DoesNotContain("g\0i\0z\0l\0i", raw);
        File.WriteAllText(file, "bozuk");
        Assert.Null(Credentials.Read());
        Credentials.Save("a@portal.example", password);
        Credentials.Forget();
        // A second Forget, with no file left, must not throw.
        Credentials.Forget();
        Assert.Null(Credentials.Read());
    }
}
