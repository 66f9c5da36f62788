using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Xunit;

public class LauncherTests
{
    static readonly string Ledger = "http://127.0.0.1:8765/";

    [Fact]
    public void DerWritesLongLengthsAndPositiveIntegers()
    {
        Assert.Equal(new byte[] { 0x30, 0x82, 0x01, 0x2C }, ((byte[])Session.Static("Der", (byte)0x30, new byte[300])).Take(4));
        Assert.Equal(new byte[] { 0x04, 0x02, 1, 2 }, Session.Static("Der", (byte)0x04, new byte[] { 1, 2 }));
        Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x85 }, Session.Static("Integer", new byte[] { 0, 0, 0x85 }));
        Assert.Equal(new byte[] { 0x02, 0x01, 0x00 }, Session.Static("Integer", new byte[] { 0, 0 }));
    }

    [Fact]
    public void PrepareCertificateWritesLoopbackFilesOnceAndNewOnesForOtherAddresses()
    {
        string dir = Session.Folder();
        var names = new[] { "amana-ca.cer", "server.crt", "server.key", "addresses.txt" };
        for (int run = 0; run < 2; run++)
        {
            var before = names.Select(n => Path.Combine(dir, n)).Where(File.Exists).Select(File.ReadAllBytes).ToArray();
            using (var launcher = Process.Start(new ProcessStartInfo("mono", "Launcher.exe --prepare-certificate " + dir) { UseShellExecute = false }))
                Assert.True(launcher.WaitForExit(120000));
            if (run == 1) Assert.Equal(before, names.Select(n => File.ReadAllBytes(Path.Combine(dir, n))));
        }
        Assert.Equal("127.0.0.1", File.ReadAllText(Path.Combine(dir, "addresses.txt")));
        Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", File.ReadAllText(Path.Combine(dir, "server.key")));
        var authority = new X509Certificate2(Path.Combine(dir, "amana-ca.cer"));
        Session.Static("MakeCertificate", dir, new[] { "10.0.0.7", "192.168.1.20" });
        var server = new X509Certificate2(Path.Combine(dir, "server.crt"));
        Assert.NotEqual(authority.RawData, File.ReadAllBytes(Path.Combine(dir, "amana-ca.cer")));
        Assert.Equal(new X509Certificate2(Path.Combine(dir, "amana-ca.cer")).Subject, server.Issuer);
        Assert.Equal(new byte[] { 0x30, 12, 0x87, 4, 10, 0, 0, 7, 0x87, 4, 192, 168, 1, 20 }, server.Extensions["2.5.29.17"].RawData);
        Assert.Equal("10.0.0.7,192.168.1.20", File.ReadAllText(Path.Combine(dir, "addresses.txt")));
    }

    [Fact]
    public void StartShowsTheLedgerAndClosingStopsTheServer()
    {
        using (var s = new Session())
        {
            Assert.StartsWith("الدفتر يعمل", s.On(() => s.Field<Label>("status").Text));
            Assert.Contains("\"amana\"", Session.Get(Ledger + "health"));
            Assert.Equal("\"" + Ledger + "\"", s.Script("location.href"));
            Assert.True(s.Shows(s.Window, "admin · نشط"));
        }
        Assert.Throws<WebException>(() => Session.Get(Ledger + "health"));
    }

    [Fact]
    public void StartOnATakenPortReportsTheFailure()
    {
        var taken = new TcpListener(IPAddress.Loopback, 8765);
        taken.Start();
        try
        {
            using (var s = new Session(started: false))
            {
                Assert.StartsWith("تعذر تشغيل الدفتر", s.Answer("أمانة"));
                Assert.Equal("تعذّر التشغيل", s.On(() => s.Field<Label>("status").Text));
            }
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public void SecondStartReturnsAtOnce()
    {
        using (new Session())
        using (var second = Process.Start(new ProcessStartInfo("mono", "Launcher.exe") { UseShellExecute = false }))
        {
            Assert.True(second.WaitForExit(20000));
            Assert.Equal(0, second.ExitCode);
        }
    }

    [Fact]
    public void GuideOpensInItsOwnWindow()
    {
        using (var s = new Session())
        {
            s.On(() => Session.Click(Session.Find(s.Window, "دليل الاستخدام")));
            Form guide = s.On(() => Session.Forms().First(f => f.Text == "دليل أمانة"));
            Assert.True(s.Shows(guide, "شهادة الثقة"));
        }
    }

    [Fact]
    public void SettingsStayBehindTheLicence()
    {
        using (var s = new Session())
        {
            s.Post(() => Session.Click(Session.Find(s.Window, "إعدادات الحاسوب والهاتف")));
            Assert.Equal("أكمل تفعيل أمانة على هذا الحاسوب أولاً.", s.Answer("تفعيل أمانة"));
            Assert.False(s.On(() => s.Field<Form>("settings").Visible));
        }
    }
}
