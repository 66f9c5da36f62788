/*
 * Stand-in for System.Security.Principal.WindowsIdentity, whose User Mono does not implement: an
 * identity is a local uid, the token that the sign-in stand-in (credui.c) hands out.
 */
using System;
using System.Runtime.InteropServices;

class WindowsIdentity : IDisposable
{
    [DllImport("libc")] static extern int getuid();

    public WindowsIdentity(IntPtr token) { User = (int)token; }

    public int User { get; }

    public static WindowsIdentity GetCurrent() { return new WindowsIdentity((IntPtr)getuid()); }

    public void Dispose() { }
}
