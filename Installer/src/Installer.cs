/*
 * Extracts the embedded MSI resource into a per-user cache folder and then runs the system msiexec
 * on it, returning its exit code. The cache path includes the assembly's three-part version and
 * the SHA-256 of the embedded bytes, so different package content always gets its own folder. A
 * session-local named mutex keyed by the same hash serializes the check-and-write step between
 * launchers started at once. Any exception ends in an error box and exit code 1.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// مثبّت أمانة. يحتوي ملف MSI مضمّنًا، ويستخرجه إلى مجلد تخزين مؤقت خاص بالمستخدم
/// ثم يشغّل msiexec ويعيد رمز خروجه.
/// </summary>
static class Installer
{
    [STAThread]
    static int Main()
    {
        try
        {
            Assembly me = Assembly.GetExecutingAssembly();
            using (Stream embedded = me.GetManifestResourceStream("Amana.msi"))
            using (SHA256 sha = SHA256.Create())
            {
            // Hashing reads the resource stream to its end, which is why its Position is reset
            // before copying; the result is 64 uppercase hex characters with the dashes removed.
            string embeddedHash = BitConverter.ToString(sha.ComputeHash(embedded))
                .Replace("-", "");
            string cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EGO", "AmanaSetup", me.GetName().Version.ToString(3), embeddedHash);
            Directory.CreateDirectory(cacheDir);
            string msi = Path.Combine(cacheDir, "Amana-Setup-x64.msi");

            using (Mutex mutex = new Mutex(false, @"Local\AmanaSetupCache" + embeddedHash))
            {
                try
                {
                    // If a previous holder exited without releasing, AbandonedMutexException still
                    // hands ownership to this thread, so ignoring it and continuing is intended.
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }
                try
                {
                    bool cacheReady = false;
                    if (File.Exists(msi))
                    {
                        using (FileStream existing = File.OpenRead(msi))
                        {
                            // A truncated or edited cached file hashes differently, leaves
                            // cacheReady false, and gets rewritten.
                            cacheReady = BitConverter.ToString(sha.ComputeHash(existing))
                                .Replace("-", "") == embeddedHash;
                        }
                    }
                    if (!cacheReady)
                    {
                        // Writing to a unique temp name and then replacing or moving it means the
                        // msi path never holds a half-written copy; the finally removes the temp
                        // file only if it was not moved.
                        string temp = Path.Combine(cacheDir,
                            Guid.NewGuid().ToString("N") + ".tmp");
                        try
                        {
                            embedded.Position = 0;
                            using (FileStream output = File.Create(temp))
                            {
                                embedded.CopyTo(output);
                            }
                            if (File.Exists(msi))
                            {
                                File.Replace(temp, msi, null);
                            }
                            else
                            {
                                File.Move(temp, msi);
                            }
                        }
                        finally
                        {
                            if (File.Exists(temp))
                            {
                                File.Delete(temp);
                            }
                        }
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }

            // msiexec starts after the mutex is released, with the path quoted because it may
            // contain spaces.
            var psi = new System.Diagnostics.ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                "/i \"" + msi + "\"") { UseShellExecute = false };
            using (var proc = System.Diagnostics.Process.Start(psi))
            {
                proc.WaitForExit();
                return proc.ExitCode;
            }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("تعذّر فتح مثبّت أمانة.\n" + ex.Message,
                "تثبيت أمانة", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
