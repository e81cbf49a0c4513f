/*
 * Gives callers a scoped lock: each instance blocks in its constructor until it holds a single
 * lock shared by every instance, and Dispose releases it, so a using block wrapping an instance
 * serialises that code against all other holders.
 */
using System;
using System.Threading;

namespace WelroVo
{
    internal class DxLockObject1 : IDisposable
    {
        // Lock object.
        private static readonly object RendererLock = new object();

        // When a lock is holded lockWasTaken is set to true
        private bool lockWasTaken;

        public DxLockObject1()
        {
            TakeLock();
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (lockWasTaken)
            {
                Monitor.Exit(RendererLock);
                lockWasTaken= false;
            }
        }

        #endregion IDisposable Members

        #region Private Members

        private void TakeLock()
        {
            Monitor.Enter(RendererLock, ref lockWasTaken);
        }

        #endregion
    }
}
