using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>The settings form, opened from behind the licence check as the launcher's own `settings`.</summary>
public class SettingsTests
{
    static void Show(Session s) { s.On(() => { s.Field<Form>("settings").Show(); return 0; }); }

    [Fact]
    public void NetworkModeNeedsAPrivateAddress()
    {
        using (var s = new Session())
        {
            var found = (string[])Session.Static("Addresses");
            s.Post(() => s.Field<CheckBox>("enable").Checked = true);
            if (found.Length == 0)
                Assert.StartsWith("لم يتم العثور على شبكة محلية", s.Answer("أمانة"));
            Session.Until(() => s.On(() => s.Field<Label>("status").Text.StartsWith("الدفتر يعمل")));
            Assert.Equal(found.Select(a => "https://" + a + ":8766"), s.On(() => s.Field<ComboBox>("urls").Items.Cast<string>().ToArray()));
            Assert.Equal(found.Length > 0, s.On(() => s.Field<CheckBox>("enable").Checked));
            Assert.Equal(found.Length > 0, File.Exists(Path.Combine(s.Data, "mobile.enabled")));
        }
    }

    [Fact]
    public void LinksShowTheirCodeAndCanBeCopiedWithTheTrustCertificate()
    {
        using (var s = new Session())
        {
            File.WriteAllText(Path.Combine(s.Data, "amana-ca.cer"), "authority");
            Show(s);
            s.Call("DisplayLinks", new object[] { new[] { "10.0.0.7" } });
            Assert.Equal("https://10.0.0.7:8766", s.On(() => s.Field<ComboBox>("urls").SelectedItem));
            Assert.NotNull(s.On(() => s.Field<PictureBox>("qr").Image));
            s.On(() => Session.Click(s.Field<Button>("copyLink")));
            Assert.Equal("https://10.0.0.7:8766", s.On(() => Clipboard.GetText()));
            string saved = Path.Combine(Session.Folder(), "Amana-CA.cer");
            s.Post(() => s.Field<Button>("cert").PerformClick());
            s.Answer("Save As", saved);
            Session.Until(() => File.Exists(saved));
            Assert.Equal("authority", File.ReadAllText(saved));
            s.Call("DisplayLinks", new object[] { new string[0] });
            Assert.Null(s.On(() => s.Field<PictureBox>("qr").Image));
        }
    }

    [Fact]
    public void DigitStyleIsReadFromAndWrittenToThePage()
    {
        using (var s = new Session())
        {
            Show(s);
            var numbers = s.Field<ComboBox>("numbers");
            Assert.Equal(0, s.On(() => numbers.SelectedIndex));
            s.On(() =>
            {
                numbers.SelectedIndex = 1;
                typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", Session.Members).Invoke(numbers, new object[] { EventArgs.Empty });
                s.Field<Form>("settings").Hide();
                numbers.SelectedIndex = 0;
                return 0;
            });
            Assert.Equal("\"latn\"", s.Script("digits"));
            Show(s);
            Assert.Equal(1, s.On(() => numbers.SelectedIndex));
        }
    }

    [Fact]
    public void RestorePutsABackupInPlaceAndRefusesAnyOtherFile()
    {
        using (var s = new Session())
        {
            string backup = Path.Combine(Session.Folder(), "Amana-backup.sqlite3"), other = Path.Combine(Session.Folder(), "other.sqlite3"), ledger = Path.Combine(s.Data, "ledger.sqlite3");
            new System.Net.WebClient { Proxy = null }.DownloadFile("http://127.0.0.1:8765/api/backup", backup);
            File.WriteAllText(other, "no ledger");
            s.Post(() => s.Call("RestoreBackup"));
            s.Answer("Open", button: "Cancel");
            s.Post(() => s.Call("RestoreBackup"));
            s.Answer("Open", backup);
            s.Answer("استعادة نسخة احتياطية");
            Assert.StartsWith("تمت الاستعادة", s.Answer("أمانة"));
            Session.Until(() => s.On(() => s.Field<object>("server")) != null);
            Assert.Single(Directory.GetFiles(Path.Combine(s.Data, "قبل الاستعادة")));
            byte[] restored = File.ReadAllBytes(ledger);
            s.Post(() => s.Call("RestoreBackup"));
            s.Answer("Open", other);
            s.Answer("استعادة نسخة احتياطية");
            Assert.Contains("ليس نسخة احتياطية", s.Answer("تعذّرت الاستعادة"));
            Session.Until(() => s.On(() => s.Field<object>("server")) != null);
            Assert.Equal(restored, File.ReadAllBytes(ledger));
            Assert.Contains("amana", Session.Get("http://127.0.0.1:8765/health"));
        }
    }

    [Fact]
    public void BackToTheLedgerAndClosingOnlyHideTheSettings()
    {
        using (var s = new Session())
        {
            var settings = s.Field<Form>("settings");
            Show(s);
            s.On(() => Session.Click(Session.Find(settings, "العودة إلى الدفتر")));
            Assert.False(s.On(() => settings.Visible));
            Show(s);
            s.On(() => { settings.Close(); return 0; });
            Assert.False(s.On(() => settings.Visible || settings.IsDisposed));
        }
    }
}
