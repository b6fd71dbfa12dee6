/*
 * Owns a block of unmanaged memory of Size bytes obtained from Marshal.AllocHGlobal and frees it
 * on the first Dispose(true). The Disposed flag turns later Dispose calls into no-ops, so
 * FreeHGlobal is not called twice on the same Handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Dallatix
{
    public class GlobalBuffer : IDisposable
    {
        public IntPtr     Handle;

        private bool      Disposed;

        public GlobalBuffer(int Size)
        {
            Handle = Marshal.AllocHGlobal(Size);
            Disposed = false;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed) return;
            if (!disposing) return;
            Marshal.FreeHGlobal(Handle);
            Disposed = true;
        }
    }
}
