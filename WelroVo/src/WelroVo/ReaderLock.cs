/*
 * Takes the data set's reader lock on construction, waiting with no timeout, and releases it in
 * Dispose, so it must be disposed exactly once.
 */
using System.Threading;

namespace WelroVo
{
    internal class ReaderLock : System.IDisposable
    {
        readonly ReaderWriterLock m_lock;

        internal ReaderLock(DicomDataSet ds)
        {
            m_lock = ds.attributeLock;
            m_lock.AcquireReaderLock(-1);    // aquire reader permission (wait if writer is active)
        }

        public void Dispose()
        {
            m_lock.ReleaseReaderLock();
        }
    }
}
