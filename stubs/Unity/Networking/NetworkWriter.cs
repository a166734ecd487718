// Stand-in for UNET's NetworkWriter and NetworkReader (little-endian bytes, 16-bit lengths).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class NetworkWriter
    {
        private byte[] buffer = new byte[64];
        private int position;
        private int messageStart = -1;

        public byte[] ToArray()
        {
            var copy = new byte[position];
            Array.Copy(buffer, copy, position);
            return copy;
        }

        public void Write(byte value)
        {
            if (position == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            buffer[position++] = value;
        }

        public void Write(bool value) => Write((byte)(value ? 1 : 0));
        public void Write(short value) => Write((ushort)value);
        public void Write(int value) => Write((uint)value);

        public void Write(ushort value)
        {
            Write((byte)value);
            Write((byte)(value >> 8));
        }

        public void Write(uint value)
        {
            for (int shift = 0; shift < 32; shift += 8) Write((byte)(value >> shift));
        }

        /// <summary>UTF-8 bytes after a 16-bit byte count; null is written as an empty string.</summary>
        public void Write(string value) => WriteBytesFull(Encoding.UTF8.GetBytes(value ?? ""));

        /// <summary>A 16-bit length, then the bytes; null is written as empty.</summary>
        public void WriteBytesFull(byte[] bytes)
        {
            int count = bytes == null ? 0 : bytes.Length;
            if (count > ushort.MaxValue) throw new ArgumentException("NetworkWriter: " + count + " bytes exceed the 16-bit length limit of 65535.");
            Write((ushort)count);
            for (int i = 0; i < count; i++) Write(bytes[i]);
        }

        /// <summary>Begins a frame: a 16-bit payload size (filled by FinishMessage), then the message type.</summary>
        public void StartMessage(short msgType)
        {
            messageStart = position;
            Write((ushort)0);
            Write(msgType);
        }

        public void FinishMessage()
        {
            if (messageStart < 0) throw new InvalidOperationException("NetworkWriter: FinishMessage without StartMessage.");
            int size = position - messageStart - 4;
            if (size > ushort.MaxValue) throw new InvalidOperationException("NetworkWriter: message payload of " + size + " bytes exceeds 65535.");
            buffer[messageStart] = (byte)size;
            buffer[messageStart + 1] = (byte)(size >> 8);
            messageStart = -1;
        }
    }

    public partial class NetworkReader
    {
        private readonly byte[] buffer;
        private readonly int end;
        private int position;

        public NetworkReader(byte[] bytes) : this(bytes, 0, bytes.Length) { }

        public NetworkReader(byte[] bytes, int offset, int count)
        {
            buffer = bytes;
            position = offset;
            end = offset + count;
        }

        internal int Remaining => end - position;

        public byte ReadByte()
        {
            // Reading past the end throws EndOfStreamException in this stub, where UNET's reader
            // throws IndexOutOfRangeException.
            if (position >= end) throw new EndOfStreamException("NetworkReader: read past the end of the message.");
            return buffer[position++];
        }

        public bool ReadBoolean() => ReadByte() != 0;
        public short ReadInt16() => (short)ReadUInt16();
        public int ReadInt32() => (int)ReadUInt32();
        public ushort ReadUInt16() => (ushort)(ReadByte() | ReadByte() << 8);

        public uint ReadUInt32()
        {
            uint value = 0;
            for (int shift = 0; shift < 32; shift += 8) value |= (uint)ReadByte() << shift;
            return value;
        }

        public string ReadString() => Encoding.UTF8.GetString(ReadBytesAndSize());

        public byte[] ReadBytesAndSize()
        {
            int count = ReadUInt16();
            if (count > Remaining) throw new EndOfStreamException("NetworkReader: length " + count + " runs past the end of the message.");
            var bytes = new byte[count];
            Array.Copy(buffer, position, bytes, 0, count);
            position += count;
            return bytes;
        }
    }
}
