using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>What the ledger page asks of the window through the view.</summary>
public class PageTests
{
    [Fact]
    public void ThemeMessagesRecolourBothFormsFromTheLedgerOnly()
    {
        using (var s = new Session())
        {
            var settings = s.Field<Form>("settings");
            Color window = s.On(() => s.Window.BackColor), form = s.On(() => settings.BackColor);
            s.Script("chrome.webview.postMessage('theme-dark')");
            Assert.Equal(Color.FromArgb(30, 46, 40), s.On(() => s.Window.BackColor));
            Assert.Equal(Color.FromArgb(30, 46, 40), s.On(() => settings.BackColor));
            s.Script("chrome.webview.postMessage('theme-light')");
            Assert.Equal(new[] { window, form }, s.On(() => new[] { s.Window.BackColor, settings.BackColor }));
            s.On(() => { s.Field<Microsoft.Web.WebView2.WinForms.WebView2>("ledgerView").CoreWebView2.Navigate("http://127.0.0.1:8765/api/print"); return 0; });
            s.Script("chrome.webview.postMessage('theme-dark')");
            Assert.Equal(window, s.On(() => s.Window.BackColor));
        }
    }

    [Fact]
    public void RecoveryOpensTheResetScreenForAnActiveLoginOnly()
    {
        using (var s = new Session())
        {
            s.Post(() => s.Script("chrome.webview.postMessage('recover-account')"));
            s.Answer("استعادة كلمة المرور", "nobody");
            Assert.Equal("تحقق من اسم الدخول ومن أن الحساب نشط.", s.Answer("أمانة"));
            Assert.Equal("\"\"", s.Script("location.hash"));
            s.Post(() => s.Script("chrome.webview.postMessage('recover-account')"));
            s.Answer("استعادة كلمة المرور", "admin");
            Session.Until(() => s.Script("location.hash").StartsWith("\"#reset="));
        }
    }

    [Fact]
    public void ViewStaysInTheLedgerOpensPrintPagesAndAsksWhereToSave()
    {
        using (var s = new Session())
        {
            var view = s.Field<Microsoft.Web.WebView2.WinForms.WebView2>("ledgerView");
            s.On(() => { view.CoreWebView2.Navigate("http://127.0.0.1:1/"); return 0; });
            Assert.Equal("\"http://127.0.0.1:8765/\"", s.Script("location.href"));
            s.On(() => Session.Click(Session.Find(view, "صفحة الطباعة")));
            Form print = null;
            Session.Until(() => (print = s.On(() => Session.Forms().FirstOrDefault(f => f.Text == "أمانة · الطباعة"))) != null);
            Assert.True(s.Shows(print, "admin"));
            string saved = Path.Combine(Session.Folder(), "backup.sqlite3");
            s.Post(() => Session.Click(Session.Find(view, "حفظ نسخة احتياطية")));
            s.Answer("Save As", button: "Cancel");
            s.Post(() => Session.Click(Session.Find(view, "حفظ نسخة احتياطية")));
            s.Answer("Save As", saved);
            Session.Until(() => File.Exists(saved) && new FileInfo(saved).Length > 0);
            Assert.Equal("SQLite format 3", File.ReadAllText(saved).Substring(0, 15));
        }
    }
}
