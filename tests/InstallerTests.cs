using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

/// <summary>Installer.exe run as a user runs it, with its home in a new folder.</summary>
public class InstallerTests
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly string Installer = Path.Combine(Root, "Installer/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48/Installer.exe");

    static Process Start(string home, string path)
    {
        var start = new ProcessStartInfo("mono", "\"" + Installer + "\"") { UseShellExecute = false };
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["AMANA_INSTALL_DIR"] = Path.Combine(home, "installed");
        start.EnvironmentVariables["PATH"] = path + ":/usr/bin:/bin";
        return Process.Start(start);
    }

    static int Install(string home, string path)
    {
        using (var installer = Start(home, path))
        {
            Assert.True(installer.WaitForExit(120000));
            return installer.ExitCode;
        }
    }

    [Fact]
    public void InstallerCachesItsPackageAndReturnsMsiexecsCode()
    {
        string home = Session.Folder();
        byte[] embedded;
        using (var resource = Assembly.LoadFile(Installer).GetManifestResourceStream("Amana.msi"))
        using (var copy = new MemoryStream()) { resource.CopyTo(copy); embedded = copy.ToArray(); }
        string hash = BitConverter.ToString(SHA256.Create().ComputeHash(embedded)).Replace("-", "");
        string cached = Path.Combine(home, ".local/share/EGO/AmanaSetup/1.0.0", hash, "Amana-Setup-x64.msi");
        Assert.Equal(0, Install(home, Path.Combine(Root, "stubs")));
        Assert.Equal(embedded, File.ReadAllBytes(cached));
        Assert.True(File.Exists(Path.Combine(home, "installed/Amana/Launcher.exe")));
        File.WriteAllText(cached, "damaged");
        string failing = Session.Folder();
        File.WriteAllText(Path.Combine(failing, "msiexec.exe"), "#!/bin/sh\nexit 7\n");
        Process.Start("chmod", "+x " + Path.Combine(failing, "msiexec.exe")).WaitForExit();
        Assert.Equal(7, Install(home, failing));
        Assert.Equal(embedded, File.ReadAllBytes(cached));
    }

    [Fact]
    public void InstallerWithoutMsiexecShowsTheErrorAndReturnsOne()
    {
        using (var installer = Start(Session.Folder(), Session.Folder()))
        {
            Process.Start("xdotool", "search --sync --name ^OK$ key --window %1 Return").WaitForExit(60000);
            Assert.True(installer.WaitForExit(30000));
            Assert.Equal(1, installer.ExitCode);
        }
    }
}
