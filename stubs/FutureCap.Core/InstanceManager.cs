// Stand-in for the core library: the count of capture files still being written.
using System.Threading;

namespace FutureCap.Helpers
{
    public static class InstanceManager
    {
        private static int pendingTransferCount;

        internal static int PendingTransferCount => Volatile.Read(ref pendingTransferCount);

        internal static void BeginTransfer() => Interlocked.Increment(ref pendingTransferCount);

        internal static void EndTransfer() => Interlocked.Decrement(ref pendingTransferCount);
    }
}
