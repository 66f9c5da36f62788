/*
 * Stand-in for System.Threading.Mutex, whose named mutexes Mono does not share between processes:
 * a named mutex is an flock on a file named after it in the temporary folder, and the lock goes
 * with the process that held it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

class Mutex : IDisposable
{
    const int Exclusive = 2, NoWait = 4, Unlock = 8;
    [DllImport("libc")] static extern int flock(int descriptor, int operation);
    readonly FileStream file;

    public Mutex(bool initiallyOwned, string name)
    {
        file = new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        if (initiallyOwned) WaitOne();
    }

    public Mutex(bool initiallyOwned, string name, out bool createdNew) : this(false, name)
    {
        createdNew = Lock(Exclusive | NoWait);
        if (createdNew && !initiallyOwned) ReleaseMutex();
    }

    bool Lock(int operation) { return flock((int)file.SafeFileHandle.DangerousGetHandle(), operation) == 0; }

    public bool WaitOne() { return Lock(Exclusive); }

    public void ReleaseMutex() { Lock(Unlock); }

    public void Dispose() { file.Dispose(); }
}
