/*
 * Builds a DER byte string by appending tag-length-value elements to the innermost open stream.
 * SpecificBegin pushes the enclosing stream and the tag, then starts a fresh stream for the new
 * element's content. SpecificEnd pops them and writes the finished content into the enclosing
 * stream as one element, so its length is known before it is written. Begin and End calls must
 * pair and nest, and getEncoded should be called only after every element is closed, because it
 * returns only the innermost stream.
 */
namespace BridaVia {
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Builds DER: constructed elements are opened and closed, their content collected in
    /// between.
    /// </summary>
    public class DerEncoder {
        /// <summary>
        /// tags and parts grow and shrink together: each open element keeps its tag here and its
        /// enclosing stream in parts.
        /// </summary>
        private Stack<int> tags = new Stack<int>();
        private Stack<MemoryStream> parts = new Stack<MemoryStream>();
        private MemoryStream current = new MemoryStream();

        public void SeqBegin() {
            SpecificBegin(0x30);
        }

        public void SeqEnd() {
            SpecificEnd();
        }

        /// <summary>
        /// Opens a constructed element whose tag byte is given as is.
        /// </summary>
        public void SpecificBegin(int tag) {
            tags.Push(tag);
            parts.Push(current);
            current = new MemoryStream();
        }

        public void SpecificEnd() {
            // The content is complete here, so writeTlv can choose the length form before the
            // bytes follow.
            byte[] content = current.ToArray();
            current = parts.Pop();
            writeTlv(current, tags.Pop(), content, content.Length);
        }

        public void addInteger(int value) {
            // Minimal two's complement big-endian bytes.
            int n = 4;
            while (n > 1) {
                int top = (value >> ((n - 1) * 8)) & 0xFF;
                int next = (value >> ((n - 2) * 8)) & 0x80;
                if ((top == 0x00 && next == 0) || (top == 0xFF && next != 0)) {
                    n--;
                }
                else {
                    break;
                }
            }
            byte[] b = new byte[n];
            for (int i = 0; i < n; i++) {
                b[i] = (byte)(value >> ((n - 1 - i) * 8));
            }
            addSpecific(0x02, b);
        }

        /// <summary>
        /// An INTEGER from unsigned big-endian bytes: leading zeros dropped, one zero added when
        /// the top bit is set.
        /// </summary>
        public void addBigintMSB(byte[] value) {
            int s = 0;
            int len = value == null ? 0 : value.Length;
            // Leading zeros go but the last byte stays, so {00,00} encodes as 00, while {00,00,80}
            // becomes 00 80 because of the added zero.
            while (s < len - 1 && value[s] == 0) {
                s++;
            }
            byte[] b;
            if (len == 0) {
                // A null or empty input encodes INTEGER 0 as a single zero byte.
                b = new byte[1];
            }
            else if ((value[s] & 0x80) != 0) {
                b = new byte[len - s + 1];
                Array.Copy(value, s, b, 1, len - s);
            }
            else {
                b = new byte[len - s];
                Array.Copy(value, s, b, 0, len - s);
            }
            addSpecific(0x02, b);
        }

        public void addSpecific(int tag, byte[] data) {
            addSpecific(tag, data, data == null ? 0 : data.Length);
        }

        public void addSpecific(int tag, byte[] data, int len) {
            writeTlv(current, tag, data, len);
        }

        /// <summary>
        /// A BIT STRING with no unused bits.
        /// </summary>
        public void addBitstring(byte[] data, int ofs, int len) {
            // The extra first byte stays 0, which is the count of unused bits; len 0 yields the
            // content 00.
            byte[] b = new byte[len + 1];
            if (len > 0) {
                Array.Copy(data, ofs, b, 1, len);
            }
            addSpecific(0x03, b);
        }

        /// <summary>
        /// Appends an element that is already encoded.
        /// </summary>
        public void addObject(byte[] tlv) {
            // The bytes are copied as they are, with no check that they form one element.
            current.Write(tlv, 0, tlv.Length);
        }

        public byte[] getEncoded() {
            return current.ToArray();
        }

        private static void writeTlv(MemoryStream ms, int tag, byte[] data, int len) {
            // Only the low byte of tag is written, so every tag must fit in one byte.
            ms.WriteByte((byte)tag);
            // Below 128 the short form is used; otherwise 81, 82 or 83 comes first, followed by
            // one to three length bytes: 200 gives 81 C8 and 300 gives 82 01 2C.
            if (len < 0x80) {
                ms.WriteByte((byte)len);
            }
            else if (len < 0x100) {
                ms.WriteByte(0x81);
                ms.WriteByte((byte)len);
            }
            else if (len < 0x10000) {
                ms.WriteByte(0x82);
                ms.WriteByte((byte)(len >> 8));
                ms.WriteByte((byte)len);
            }
            else {
                ms.WriteByte(0x83);
                ms.WriteByte((byte)(len >> 16));
                ms.WriteByte((byte)(len >> 8));
                ms.WriteByte((byte)len);
            }
            // Data is not read when len is 0, so null data with length 0 is accepted.
            if (len > 0) {
                ms.Write(data, 0, len);
            }
        }
    }
}
