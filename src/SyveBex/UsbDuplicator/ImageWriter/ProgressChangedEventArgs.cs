/*
 * Carries one progress report from the writer: the bytes written so far and the total, from which
 * MainForm computes a percentage.
 */
using System;

namespace SyveBex.UsbDuplicator.ImageWriter
{
    internal sealed class ProgressChangedEventArgs : EventArgs
    {
        internal long BytesTransferred { get; private set; }

        internal long BytesTotal { get; private set; }

        internal ProgressChangedEventArgs(long bytesTransferred, long bytesTotal)
        {
            this.BytesTransferred = bytesTransferred;
            this.BytesTotal = bytesTotal;
        }
    }
}
