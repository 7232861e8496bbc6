using System;
using System.IO;

namespace BrinoRia
{
    class NotifyingMemoryStream : MemoryStream
    {
        public event Action<byte[], int, int> DataWritten;
        // Override the Write method to dispatch the event when data is written
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Base Write is never called, so nothing is stored; bytes reach only DataWritten
            // subscribers.
            DataWritten?.Invoke(buffer, offset, count);
        }
    }
}
