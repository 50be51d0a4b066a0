using System;
using System.Linq;
using System.Text;

namespace Common
{
    /// <summary>
    /// A row of flags over bytes: flag i is bit i % 8 (least significant first) of byte i / 8.
    /// Labels name the flags for ToString.
    /// </summary>
    public class BitVector
    {
        private byte[] bytes;
        private readonly string[] labels;

        public BitVector(int flagCount, string[] labels = null)
            : this(new byte[(flagCount + 7) / 8], flagCount, labels)
        {
        }

        /// <summary>
        /// A flag count of -1 takes every bit of the data.
        /// </summary>
        public BitVector(byte[] data, int flagCount = -1, string[] labels = null)
        {
            FlagCount = flagCount < 0 ? data.Length * 8 : flagCount;
            this.labels = labels;
            bytes = new byte[Math.Max(data.Length, (FlagCount + 7) / 8)];
            Wrap(data);
        }

        public BitVector(BitVector other)
            : this(other.bytes, other.FlagCount, other.labels)
        {
        }

        public int FlagCount { get; private set; }

        public bool this[int index]
        {
            get
            {
                CheckIndex(index);
                return (bytes[index / 8] & (1 << (index % 8))) != 0;
            }
            set
            {
                CheckIndex(index);
                if (value)
                    bytes[index / 8] |= (byte)(1 << (index % 8));
                else
                    bytes[index / 8] &= (byte)~(1 << (index % 8));
            }
        }

        /// <summary>
        /// Takes the flags from the given bytes; bytes beyond the data keep their value.
        /// </summary>
        public void Wrap(byte[] data)
        {
            Array.Copy(data, bytes, Math.Min(data.Length, bytes.Length));
        }

        public void CopyTo(byte[] destination, int index)
        {
            Array.Copy(bytes, 0, destination, index, bytes.Length);
        }

        public override bool Equals(object obj)
        {
            var other = obj as BitVector;
            return other != null && other.FlagCount == FlagCount && Enumerable.Range(0, FlagCount).All(i => this[i] == other[i]);
        }

        public override int GetHashCode()
        {
            return Enumerable.Range(0, FlagCount).Aggregate(FlagCount, (hash, i) => hash * 31 + (this[i] ? 1 : 0));
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            for (int i = 0; i < FlagCount; i++)
                text.Append(labels != null && i < labels.Length ? labels[i] : i.ToString()).Append('=').Append(this[i] ? 1 : 0).Append(i + 1 < FlagCount ? " " : "");
            return text.ToString();
        }

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= FlagCount)
                throw new IndexOutOfRangeException();
        }
    }
}
