/*
 * Holds one monitor lock, shared by all instances through a static object, from construction until
 * Dispose; lockTaken keeps a second Dispose from exiting the monitor again.
 */
using System;
using System.Threading;

internal class LockGuard : IDisposable
{
    // Ivar(s) ...
    private static readonly object syncRoot;
    private bool lockTaken;

    // Constructor(s) ...
    public LockGuard()
    {
        this.Acquire();
    }

    public void Dispose()
    {
        if (!this.lockTaken) return;
        Monitor.Exit(syncRoot);
        this.lockTaken = false;
    }

    // Method(s) ...
    private void Acquire()
    {
        Monitor.Enter(syncRoot, ref this.lockTaken);
    }

    static LockGuard()
    {
        syncRoot = new object();
    }
}
