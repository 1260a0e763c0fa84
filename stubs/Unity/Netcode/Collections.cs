// Stand-in for Unity.Collections (Allocator, FixedString64Bytes, FixedString128Bytes): managed fixed-capacity UTF-8 strings.
using System;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
        AudioKernel = 5,
    }

    internal static class FixedStringText
    {
        // Cuts the text to the longest prefix whose UTF-8 form fits, never splitting a character,
        // as a release build of Unity.Collections does when a string is too long.
        internal static string Truncate(string value, int capacity)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            if (Encoding.UTF8.GetByteCount(value) <= capacity)
                return value;
            int bytes = 0;
            int i = 0;
            while (i < value.Length)
            {
                int charCount = char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]) ? 2 : 1;
                int size = Encoding.UTF8.GetByteCount(value.ToCharArray(i, charCount));
                if (bytes + size > capacity)
                    break;
                bytes += size;
                i += charCount;
            }
            return value.Substring(0, i);
        }
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;

        /// <summary>
        /// Unlike Unity's FixedString64Bytes and FixedString128Bytes, which are unmanaged structs
        /// holding their bytes inline, these structs hold a managed string. So they do not satisfy
        /// an `unmanaged` constraint, and for example cannot be used as T in
        /// FastBufferWriter.GetWriteSize&lt;T&gt;().
        /// </summary>
        private string _value;

        public FixedString64Bytes(string source)
        {
            _value = FixedStringText.Truncate(source, UTF8MaxLengthInBytes);
        }

        public int Capacity => UTF8MaxLengthInBytes;
        public int Length => _value == null ? 0 : Encoding.UTF8.GetByteCount(_value);
        public bool IsEmpty => string.IsNullOrEmpty(_value);
        internal string Value => _value ?? string.Empty;

        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);

        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);

        public bool Equals(FixedString64Bytes other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        public const int UTF8MaxLengthInBytes = 125;

        private string _value;

        public FixedString128Bytes(string source)
        {
            _value = FixedStringText.Truncate(source, UTF8MaxLengthInBytes);
        }

        public int Capacity => UTF8MaxLengthInBytes;
        public int Length => _value == null ? 0 : Encoding.UTF8.GetByteCount(_value);
        public bool IsEmpty => string.IsNullOrEmpty(_value);
        internal string Value => _value ?? string.Empty;

        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);

        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);

        public bool Equals(FixedString128Bytes other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }
}
