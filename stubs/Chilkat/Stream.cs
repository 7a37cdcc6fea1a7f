// Stand-in for Chilkat.Stream (Chilkat .NET library, not available here): holds the bytes that
// Rest.ReadRespBodyStream writes into it, or writes them to SinkFile when that is set.
using System;
using System.IO;

namespace Chilkat
{
    public class Stream
    {
        private byte[] data = new byte[0];

        public string SinkFile { get; set; }

        public byte[] ReadBytes()
        {
            byte[] d = data;
            data = new byte[0];
            return d;
        }

        internal void WriteAll(byte[] bytes)
        {
            if (!string.IsNullOrEmpty(SinkFile)) File.WriteAllBytes(SinkFile, bytes);
            else data = bytes;
        }
    }
}
