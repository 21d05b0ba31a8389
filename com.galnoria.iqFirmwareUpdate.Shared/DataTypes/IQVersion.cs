using System;
using System.Collections.Generic;
using System.Linq;

namespace com.galnoria.iqFirmwareUpdate.Shared.DataTypes
{
    /// <summary>
    /// Version of up to four byte-sized parts, compared part by part; a missing part counts as 0.
    /// </summary>
    public class IQVersion
    {
        private const int MaxParts = 4;

        private readonly List<byte> _parts;

        public IQVersion() : this(new byte[MaxParts])
        {
        }

        /// <summary>
        /// One part per byte, up to four.
        /// </summary>
        public IQVersion(IList<byte> bytes) : this(bytes, Math.Min(bytes.Count, MaxParts))
        {
        }

        /// <summary>
        /// The first count bytes, one part each.
        /// </summary>
        public IQVersion(IList<byte> bytes, int count)
        {
            // A count above bytes.Count keeps every byte. Parts past the fourth appear in ToList
            // and ToString, but Compare never reads them.
            _parts = bytes.Take(count).ToList();
        }

        public IQVersion(int major, int minor) : this(new[] { (byte)major, (byte)minor })
        {
        }

        public byte Major
        {
            get { return Part(0); }
            set { _parts[0] = value; }
        }

        public byte Minor
        {
            get { return Part(1); }
            set { _parts[1] = value; }
        }

        public List<byte> ToList()
        {
            return new List<byte>(_parts);
        }

        public bool IsEqual(IQVersion other)
        {
            return Compare(other) == 0;
        }

        public bool IsEqualOrGreater(IQVersion other)
        {
            return Compare(other) >= 0;
        }

        public bool IsEqualOrGreater(int a, int b, int c, int d)
        {
            return IsEqualOrGreater(new IQVersion(new[] { (byte)a, (byte)b, (byte)c, (byte)d }));
        }

        public bool IsLessOrEqual(int a, int b, int c, int d)
        {
            return Compare(new IQVersion(new[] { (byte)a, (byte)b, (byte)c, (byte)d })) <= 0;
        }

        public override string ToString()
        {
            // Prints only the stored parts, so new IQVersion(3, 4) gives "3.4" while still
            // comparing equal to 3.4.0.0.
            return string.Join(".", _parts);
        }

        private byte Part(int index)
        {
            return index < _parts.Count ? _parts[index] : (byte)0;
        }

        private int Compare(IQVersion other)
        {
            for (int i = 0; i < MaxParts; i++)
            {
                // The first differing part decides the result. For 2.1 against 2.0.5, part 1
                // differs (1 against 0), so the result is positive.
                if (Part(i) != other.Part(i))
                    return Part(i).CompareTo(other.Part(i));
            }
            return 0;
        }
    }
}
