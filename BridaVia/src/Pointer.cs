/*
 * A mutable cursor into a byte array. Reads and copies are relative to _pos, Next moves it, and
 * ClonePos gives a second cursor over the same array. Only CompareTo checks bounds; the other
 * members throw the way array indexing and Array.Copy do when out of range.
 */
namespace BridaVia {
    using System;

    /// <summary>
    /// A position in a byte array.
    /// </summary>
    public class Pointer {
        internal readonly byte[] _data;
        /// <summary>
        /// This field is public and writable, so callers can set the position directly.
        /// </summary>
        public int _pos;

        public Pointer(byte[] data) : this(data, 0) {
        }

        public Pointer(byte[] data, int ofs) {
            _data = data;
            _pos = ofs;
        }

        public byte Current {
            get { return _data[_pos]; }
        }

        public byte Get(int i) {
            // Reads at an offset from _pos without moving it.
            return _data[_pos + i];
        }

        public void Next(int n) {
            _pos += n;
        }

        public Pointer ClonePos(int n) {
            // The new cursor shares _data; only the position is separate.
            return new Pointer(_data, _pos + n);
        }

        public byte[] Copy(int len) {
            byte[] r = new byte[len];
            Array.Copy(_data, _pos, r, 0, len);
            return r;
        }

        public void CopyTo(byte[] dst, int dstOfs, int len) {
            Array.Copy(_data, _pos, dst, dstOfs, len);
        }

        /// <summary>
        /// True when the next b.Length bytes equal b; false for null or when fewer bytes remain.
        /// </summary>
        public bool CompareTo(byte[] b) {
            if (b == null || _data == null || _pos < 0 || _data.Length - _pos < b.Length) {
                return false;
            }
            for (int i = 0; i < b.Length; i++) {
                if (_data[_pos + i] != b[i]) {
                    return false;
                }
            }
            return true;
        }
    }
}
