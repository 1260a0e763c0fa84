// Stand-in for Unity.Netcode (FastBufferWriter, FastBufferReader): real little-endian serialisation over managed byte arrays.
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    // The buffer state lives in a class so that copies of the struct (passed by value into helpers,
    // or the defensive copy of a `using var`) share one position and one byte array, as Netcode's
    // pointer-backed structs do.
    internal sealed class FastBufferState
    {
        internal byte[] Data;
        internal int Position;
        internal int Length;
        internal int MaxCapacity;
        internal bool Disposed;

        internal byte[] Live
        {
            get
            {
                if (Disposed)
                    throw new ObjectDisposedException("FastBuffer", "The buffer was used after Dispose.");
                return Data;
            }
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private FastBufferState _state;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0)
                throw new ArgumentOutOfRangeException(nameof(size));
            // The allocator argument is ignored, and the bytes live in a managed array that grows
            // with Array.Resize. Netcode's FastBufferWriter allocates native memory with the given
            // allocator.
            _state = new FastBufferState
            {
                Data = new byte[size],
                MaxCapacity = maxSize < size ? size : maxSize,
            };
        }

        public bool IsInitialized => _state != null && !_state.Disposed;
        public int Position => State.Position;
        public int Length => Math.Max(State.Position, State.Length);
        public int Capacity => State.Live.Length;
        public int MaxCapacity => State.MaxCapacity;

        private FastBufferState State => _state ?? throw new InvalidOperationException("FastBufferWriter is not initialized.");

        public void Dispose()
        {
            if (_state == null)
                return;
            _state.Disposed = true;
            _state.Data = Array.Empty<byte>();
        }

        public void Seek(int where)
        {
            FastBufferState s = State;
            where = Math.Max(0, Math.Min(where, s.Live.Length));
            s.Length = Math.Max(s.Length, s.Position);
            s.Position = where;
        }

        public byte[] ToArray()
        {
            byte[] copy = new byte[Length];
            Buffer.BlockCopy(State.Live, 0, copy, 0, copy.Length);
            return copy;
        }

        // Grows the array up to MaxCapacity; false when the bytes cannot fit.
        public bool TryBeginWrite(int bytes)
        {
            FastBufferState s = State;
            int needed = s.Position + bytes;
            byte[] data = s.Live;
            if (bytes < 0)
                return false;
            if (needed <= data.Length)
                return true;
            if (needed > s.MaxCapacity)
                return false;
            int grown = Math.Max(needed, Math.Min(s.MaxCapacity, Math.Max(data.Length * 2, 16)));
            Array.Resize(ref s.Data, grown);
            return true;
        }

        // Reserves the bytes and returns their offset; a write past the end throws like Netcode's safe writes.
        private int Reserve(int bytes)
        {
            if (!TryBeginWrite(bytes))
                throw new OverflowException("Writing past the end of the buffer");
            FastBufferState s = State;
            int at = s.Position;
            s.Position += bytes;
            if (s.Position > s.Length)
                s.Length = s.Position;
            return at;
        }

        private Span<byte> Take(int bytes)
        {
            int at = Reserve(bytes);
            return new Span<byte>(State.Data, at, bytes);
        }

        public static int GetWriteSize<T>() where T : unmanaged
        {
            Type t = typeof(T);
            if (t == typeof(bool) || t == typeof(byte) || t == typeof(sbyte)) return 1;
            if (t == typeof(Vector3)) return 12;
            if (t == typeof(Quaternion)) return 16;
            if (t.IsEnum) return Marshal.SizeOf(Enum.GetUnderlyingType(t));
            return Marshal.SizeOf<T>();
        }

        public static int GetWriteSize(string s, bool oneByteChars = false)
            => sizeof(uint) + (s?.Length ?? 0) * (oneByteChars ? 1 : 2);

        public static int GetWriteSize(in FixedString64Bytes value) => sizeof(int) + value.Length;
        public static int GetWriteSize(in FixedString128Bytes value) => sizeof(int) + value.Length;

        public void WriteByte(byte value) => Take(1)[0] = value;

        public void WriteValueSafe(in bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;
        public void WriteValueSafe(in byte value) => Take(1)[0] = value;
        private void WriteUShort(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void WriteValueSafe(in int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void WriteValueSafe(in uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void WriteValueSafe(in long value) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), value);
        public void WriteValueSafe(in ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
        public void WriteValueSafe(in float value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), BitConverter.SingleToInt32Bits(value));
        public void WriteValueSafe(in double value) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), BitConverter.DoubleToInt64Bits(value));

        public void WriteValueSafe(in Vector3 value)
        {
            Span<byte> span = Take(12);
            BinaryPrimitives.WriteInt32LittleEndian(span, BitConverter.SingleToInt32Bits(value.x));
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4), BitConverter.SingleToInt32Bits(value.y));
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(8), BitConverter.SingleToInt32Bits(value.z));
        }

        public void WriteValueSafe(in Quaternion value)
        {
            Span<byte> span = Take(16);
            BinaryPrimitives.WriteInt32LittleEndian(span, BitConverter.SingleToInt32Bits(value.x));
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4), BitConverter.SingleToInt32Bits(value.y));
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(8), BitConverter.SingleToInt32Bits(value.z));
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(12), BitConverter.SingleToInt32Bits(value.w));
        }

        // Netcode's layout: a uint character count, then UTF-16 code units (or one byte each).
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s = s ?? string.Empty;
            int size = GetWriteSize(s, oneByteChars);
            if (!TryBeginWrite(size))
                throw new OverflowException("Writing past the end of the buffer");
            WriteValueSafe((uint)s.Length);
            foreach (char c in s)
            {
                if (oneByteChars)
                    WriteValueSafe(unchecked((byte)c));
                else
                    WriteUShort(c);
            }
        }

        // Fixed strings go as an int byte length followed by their UTF-8 bytes.
        public void WriteValueSafe(in FixedString64Bytes value) => WriteUtf8(value.ToString());
        public void WriteValueSafe(in FixedString128Bytes value) => WriteUtf8(value.ToString());

        private void WriteUtf8(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (!TryBeginWrite(sizeof(int) + bytes.Length))
                throw new OverflowException("Writing past the end of the buffer");
            WriteValueSafe(bytes.Length);
            bytes.CopyTo(Take(bytes.Length));
        }

        // The unchecked writes of Netcode, kept checked here: a write past capacity still throws.
        public void WriteValue(in bool value) => WriteValueSafe(value);
        public void WriteValue(in byte value) => WriteValueSafe(value);
        public void WriteValue(in int value) => WriteValueSafe(value);
        public void WriteValue(in uint value) => WriteValueSafe(value);
        public void WriteValue(in long value) => WriteValueSafe(value);
        public void WriteValue(in ulong value) => WriteValueSafe(value);
        public void WriteValue(in float value) => WriteValueSafe(value);
        public void WriteValue(in double value) => WriteValueSafe(value);
        public void WriteValue(in Vector3 value) => WriteValueSafe(value);
        public void WriteValue(in Quaternion value) => WriteValueSafe(value);
    }

    public struct FastBufferReader : IDisposable
    {
        private FastBufferState _state;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset)
        {
        }

        // Copies the bytes, so later changes to the source array don't reach the reader.
        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            // The allocator is ignored here, so the bytes are copied even for Allocator.None. In
            // Netcode, Allocator.None makes the reader a view over the caller's bytes without a
            // copy.
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            int count = length < 0 ? buffer.Length - offset : length;
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException(nameof(length));
            byte[] data = new byte[count];
            Buffer.BlockCopy(buffer, offset, data, 0, count);
            _state = new FastBufferState { Data = data, Length = count, MaxCapacity = count };
        }

        public bool IsInitialized => _state != null && !_state.Disposed;
        public int Position => State.Position;
        public int Length => State.Length;

        private FastBufferState State => _state ?? throw new InvalidOperationException("FastBufferReader is not initialized.");

        public void Dispose()
        {
            if (_state == null)
                return;
            _state.Disposed = true;
            _state.Data = Array.Empty<byte>();
        }

        public void Seek(int where)
        {
            FastBufferState s = State;
            s.Position = Math.Max(0, Math.Min(where, s.Length));
        }

        public byte[] ToArray()
        {
            byte[] copy = new byte[Length];
            Buffer.BlockCopy(State.Live, 0, copy, 0, copy.Length);
            return copy;
        }

        public bool TryBeginRead(int bytes)
        {
            FastBufferState s = State;
            _ = s.Live;
            return bytes >= 0 && s.Position + bytes <= s.Length;
        }

        // Consumes the bytes; reading past the end throws like Netcode's safe reads.
        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (!TryBeginRead(bytes))
                throw new OverflowException("Reading past the end of the buffer");
            FastBufferState s = State;
            int at = s.Position;
            s.Position += bytes;
            return new ReadOnlySpan<byte>(s.Data, at, bytes);
        }

        private float ReadFloat(ReadOnlySpan<byte> span) => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(span));

        public void ReadByte(out byte value) => value = Take(1)[0];

        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        private ushort ReadUShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void ReadValueSafe(out uint value) => value = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public void ReadValueSafe(out long value) => value = BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public void ReadValueSafe(out float value) => value = ReadFloat(Take(4));
        public void ReadValueSafe(out double value) => value = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(Take(8)));

        public void ReadValueSafe(out Vector3 value)
        {
            ReadOnlySpan<byte> span = Take(12);
            value = new Vector3(ReadFloat(span), ReadFloat(span.Slice(4)), ReadFloat(span.Slice(8)));
        }

        public void ReadValueSafe(out Quaternion value)
        {
            ReadOnlySpan<byte> span = Take(16);
            value = new Quaternion(ReadFloat(span), ReadFloat(span.Slice(4)), ReadFloat(span.Slice(8)), ReadFloat(span.Slice(12)));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint count);
            long size = (long)count * (oneByteChars ? 1 : 2);
            if (size > Length - Position)
                throw new OverflowException("Reading past the end of the buffer");
            char[] chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
            {
                if (oneByteChars)
                {
                    ReadValueSafe(out byte b);
                    chars[i] = (char)b;
                }
                else
                {
                    chars[i] = (char)ReadUShort();
                }
            }
            s = new string(chars);
        }

        public void ReadValueSafe(out FixedString64Bytes value) => value = ReadUtf8(FixedString64Bytes.UTF8MaxLengthInBytes);
        public void ReadValueSafe(out FixedString128Bytes value) => value = ReadUtf8(FixedString128Bytes.UTF8MaxLengthInBytes);

        private string ReadUtf8(int capacity)
        {
            ReadValueSafe(out int count);
            if (count < 0 || count > capacity)
                throw new OverflowException("Fixed string length " + count + " is out of range");
            return Encoding.UTF8.GetString(Take(count).ToArray());
        }

        // Netcode's unchecked reads, kept checked here: reading past the end still throws.
        public void ReadValue(out bool value) => ReadValueSafe(out value);
        public void ReadValue(out byte value) => ReadValueSafe(out value);
        public void ReadValue(out int value) => ReadValueSafe(out value);
        public void ReadValue(out uint value) => ReadValueSafe(out value);
        public void ReadValue(out long value) => ReadValueSafe(out value);
        public void ReadValue(out ulong value) => ReadValueSafe(out value);
        public void ReadValue(out float value) => ReadValueSafe(out value);
        public void ReadValue(out double value) => ReadValueSafe(out value);
        public void ReadValue(out Vector3 value) => ReadValueSafe(out value);
        public void ReadValue(out Quaternion value) => ReadValueSafe(out value);
    }
}
