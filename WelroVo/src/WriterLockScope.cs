/*
 * Holds a data set's shared writer lock from construction until Dispose, for use in using blocks.
 */
using System.Threading;

internal class WriterLockScope : System.IDisposable
{
    private readonly ReaderWriterLock writerLock;

    internal WriterLockScope(WelroVo.DicomDataSet dataSet)
    {
        this.writerLock = dataSet.attributeLock;
        // A timeout of -1 waits without limit.
        this.writerLock.AcquireWriterLock(-1);
    }

    public void Dispose()
    {
        this.writerLock.ReleaseWriterLock();
    }
}
