/*
 * Reads DER by template. walk takes one letter per element level, uses readHeader to parse and
 * bound each tag and length, and returns the extent of the final element. The public getters run
 * walk and decode that range as an OID, a copied buffer, a small integer or a pointer, and give a
 * DERRET code; the Try forms turn any failure into null. Iterating over children takes two steps:
 * DerFindElementInit stores a container's content bounds in a DerSearchRec, then
 * DerFindNextElement steps through it one TLV at a time.
 */
namespace BridaVia {
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// DER decoding by template. Letters name the elements level by level: S SEQUENCE, U SET,
    /// D OBJECT IDENTIFIER, I INTEGER, Q OCTET STRING, G BIT STRING, X any, E&lt;n&gt; constructed
    /// context or application [n], Y&lt;n&gt; primitive context [n], f&lt;oid&gt; the value of
    /// that attribute in a Name. Before the last letter upper case enters the element and lower
    /// case skips it; the last letter gives the content (upper) or the whole element (lower).
    /// </summary>
    public static class Ddec {
        /// <summary>
        /// Only DERRET_OK is public; the other codes separate the kinds of failure inside the
        /// class.
        /// </summary>
        public const int DERRET_OK = 0;
        private const int DERRET_BADINPUT = 1;
        private const int DERRET_NOMATCH = 2;
        private const int DERRET_BADTEMPLATE = 3;
        private const int DERRET_NOMORE = 4;

        /// <summary>
        /// der and size describe the current child after DerFindNextElement; next and end bound the
        /// children left, and a null data marks a search that has finished or failed.
        /// </summary>
        public struct DerSearchRec {
            public Pointer der;
            public int size;
            internal byte[] data;
            internal int next;
            internal int end;
        }

        // The element matched by the last letter of a template.
        private struct Found {
            public int start;      // tag byte
            public int content;    // first content byte
            public int len;        // content length
            public bool upper;     // last letter upper case
            public bool bitString;
        }

        /// <summary>
        /// Reads the tag and length at pos; false when they do not fit before end or the
        /// element itself does not fit.
        /// </summary>
        private static bool readHeader(byte[] d, int pos, int end, out int cls, out bool cons,
                                       out int num, out int content, out int len) {
            cls = 0; cons = false; num = 0; content = 0; len = 0;
            // end bounds the enclosing container, so a child whose header or content runs past it
            // is rejected.
            if (pos < 0 || pos >= end || end > d.Length) {
                return false;
            }
            int b = d[pos];
            // The class is the top two bits, the constructed flag is 0x20 and the tag number is
            // the low five bits; 0x1F means the number follows in base-128 bytes.
            cls = b >> 6;
            cons = (b & 0x20) != 0;
            num = b & 0x1F;
            int i = pos + 1;
            if (num == 0x1F) {
                num = 0;
                do {
                    // The cap keeps the next shift by 7 within the int range.
                    if (i >= end || num > 0xFFFFFF) {
                        return false;
                    }
                    b = d[i++];
                    num = (num << 7) | (b & 0x7F);
                } while ((b & 0x80) != 0);
            }
            if (i >= end) {
                return false;
            }
            b = d[i++];
            if (b < 0x80) {
                len = b;
            }
            else {
                int n = b & 0x7F;
                // n == 0 is the indefinite form, which DER does not allow, and more than four
                // length bytes are rejected. Example: 82 01 00 gives len 256.
                if (n == 0 || n > 4) {
                    return false;
                }
                long l = 0;
                for (int k = 0; k < n; k++) {
                    if (i >= end) {
                        return false;
                    }
                    l = (l << 8) | d[i++];
                }
                if (l > int.MaxValue) {
                    return false;
                }
                len = (int)l;
            }
            content = i;
            // Compared as a difference, so content + len cannot overflow.
            return len <= end - content;
        }

        /// <summary>
        /// Reads the decimal tag number after E or Y; no digits gives 0, so E alone means [0].
        /// </summary>
        private static int readNumber(string tpl, ref int i) {
            int n = 0;
            while (i < tpl.Length && tpl[i] >= '0' && tpl[i] <= '9') {
                n = n * 10 + (tpl[i++] - '0');
            }
            return n;
        }

        private static bool tagMatches(char letter, int n, byte first, int cls, bool cons, int num) {
            switch (char.ToUpperInvariant(letter)) {
                // Universal letters compare the whole first byte, so S and U match only the
                // constructed forms 0x30 and 0x31.
                case 'S': return first == 0x30;
                case 'U': return first == 0x31;
                case 'D': return first == 0x06;
                case 'I': return first == 0x02;
                case 'Q': return first == 0x04;
                case 'G': return first == 0x03;
                case 'X': return true;
                // E accepts the context or application class in constructed form; Y accepts only
                // the context class in primitive form.
                case 'E': return cons && (cls == 2 || cls == 1) && num == n;
                case 'Y': return !cons && cls == 2 && num == n;
            }
            return false;
        }

        /// <summary>
        /// Moves from the Name at pos to the value of its attribute with the given OID.
        /// </summary>
        private static bool findAttribute(byte[] d, ref int pos, ref int end, string oid) {
            // Goes from the Name to each SET, then to each AttributeTypeAndValue, then to its OID,
            // requiring each tag on the way; the first attribute in encoding order with the wanted
            // OID wins.
            int cls, num, c, l;
            bool cons;
            if (!readHeader(d, pos, end, out cls, out cons, out num, out c, out l) || d[pos] != 0x30) {
                return false;
            }
            int nameEnd = c + l;
            for (int set = c; set < nameEnd; ) {
                int sc, sl;
                if (!readHeader(d, set, nameEnd, out cls, out cons, out num, out sc, out sl) || d[set] != 0x31) {
                    return false;
                }
                for (int atv = sc; atv < sc + sl; ) {
                    int ac, al;
                    if (!readHeader(d, atv, sc + sl, out cls, out cons, out num, out ac, out al) || d[atv] != 0x30) {
                        return false;
                    }
                    int oc, ol;
                    if (!readHeader(d, ac, ac + al, out cls, out cons, out num, out oc, out ol) || d[ac] != 0x06) {
                        return false;
                    }
                    // A match also needs a value after the OID. pos then points at that value and
                    // end shrinks to the end of the attribute, so the next template letter reads
                    // only the value.
                    if (oid == decodeOid(d, oc, ol) && oc + ol < ac + al) {
                        pos = oc + ol;
                        end = ac + al;
                        return true;
                    }
                    atv = ac + al;
                }
                set = sc + sl;
            }
            return false;
        }

        /// <summary>
        /// Follows the template from pos and gives the element its last letter names.
        /// </summary>
        private static int walk(byte[] d, int pos, string tpl, out Found f) {
            f = new Found();
            // A null array, a null template or a start outside the array gives DERRET_BADINPUT.
            if (d == null || tpl == null || pos < 0 || pos >= d.Length) {
                return DERRET_BADINPUT;
            }
            // end starts at the array length and narrows each time the template enters an element.
            int end = d.Length;
            int i = 0;
            while (i < tpl.Length) {
                char letter = tpl[i++];
                if (letter == 'f' || letter == 'F') {
                    int s = i;
                    while (i < tpl.Length && (char.IsDigit(tpl[i]) || tpl[i] == '.')) {
                        i++;
                    }
                    if (i == s || i >= tpl.Length) {
                        return DERRET_BADTEMPLATE;
                    }
                    if (!findAttribute(d, ref pos, ref end, tpl.Substring(s, i - s))) {
                        return DERRET_NOMATCH;
                    }
                    continue;
                }
                // An unknown letter makes the template invalid rather than a mismatch.
                if ("SUDIQGXEYsudiqgxey".IndexOf(letter) < 0) {
                    return DERRET_BADTEMPLATE;
                }
                int n = 0;
                if (letter == 'E' || letter == 'e' || letter == 'Y' || letter == 'y') {
                    n = readNumber(tpl, ref i);
                }
                int cls, num, content, len;
                bool cons;
                if (!readHeader(d, pos, end, out cls, out cons, out num, out content, out len)
                    || !tagMatches(letter, n, d[pos], cls, cons, num)) {
                    return DERRET_NOMATCH;
                }
                bool upper = char.IsUpper(letter);
                bool bits = letter == 'G' || letter == 'g';
                // The last letter records the element. A BIT STRING read as content must hold at
                // least its unused-bits byte.
                if (i >= tpl.Length) {
                    if (bits && upper && len < 1) {
                        return DERRET_NOMATCH;
                    }
                    f.start = pos;
                    f.content = content;
                    f.len = len;
                    f.upper = upper;
                    f.bitString = bits;
                    return DERRET_OK;
                }
                if (upper) {
                    // A BIT STRING is entered after its unused-bits byte.
                    pos = bits && len > 0 ? content + 1 : content;
                    end = content + len;
                }
                else {
                    pos = content + len;
                }
            }
            // Reached only for an empty template.
            return DERRET_BADTEMPLATE;
        }

        /// <summary>
        /// Example for 03 03 00 AB CD: G gives AB CD (offset past the unused-bits byte, length 2)
        /// and g gives all five bytes.
        /// </summary>
        private static void valueRange(Found f, out int ofs, out int len) {
            if (!f.upper) {
                ofs = f.start;
                len = f.content + f.len - f.start;
            }
            else if (f.bitString) {
                ofs = f.content + 1;
                len = f.len - 1;
            }
            else {
                ofs = f.content;
                len = f.len;
            }
        }

        /// <summary>
        /// Each subidentifier is base-128, with the high bit marking that more bytes follow, and
        /// the first one holds two arcs. Example: 2A 86 48 gives 1.2 from 42, then 6*128+72 = 840,
        /// so 1.2.840.
        /// </summary>
        private static string decodeOid(byte[] d, int ofs, int len) {
            if (len < 1) {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            ulong v = 0;
            bool first = true;
            for (int i = ofs; i < ofs + len; i++) {
                // Checked before the 7-bit shift so that v cannot overflow; such huge arcs give
                // null.
                if (v > (ulong.MaxValue >> 8)) {
                    return null;
                }
                v = (v << 7) + (ulong)(d[i] & 0x7F);
                if ((d[i] & 0x80) != 0) {
                    // A continuation bit on the last byte means the OID is cut short.
                    if (i == ofs + len - 1) {
                        return null;
                    }
                    continue;
                }
                if (first) {
                    // A first value below 40 is arc 0 and below 80 is arc 1; anything else is arc
                    // 2, with the rest going to the second arc.
                    ulong a = v < 40 ? 0UL : (v < 80 ? 1UL : 2UL);
                    sb.Append(a).Append('.').Append(v - a * 40);
                    first = false;
                }
                else {
                    sb.Append('.').Append(v);
                }
                v = 0;
            }
            return sb.ToString();
        }

        private static int findInit(byte[] d, int pos, string tpl, out DerSearchRec rec) {
            rec = new DerSearchRec();
            Found f;
            int r = walk(d, pos, tpl, out f);
            if (r != DERRET_OK) {
                return r;
            }
            rec.data = d;
            // Children are always iterated from the content, even when the last letter is lower
            // case; a BIT STRING skips its unused-bits byte.
            rec.next = f.bitString ? f.content + 1 : f.content;
            rec.end = f.content + f.len;
            return DERRET_OK;
        }

        public static int DerFindElementInit(Pointer p, string tpl, out DerSearchRec rec) {
            if (p == null) {
                rec = new DerSearchRec();
                return DERRET_BADINPUT;
            }
            // The walk starts at the pointer's position in its array, not at index 0.
            return findInit(p._data, p._pos, tpl, out rec);
        }

        public static int DerFindElementInit(byte[] d, string tpl, out DerSearchRec rec) {
            return findInit(d, 0, tpl, out rec);
        }

        /// <summary>
        /// Moves der to the next child of the container and sets size to its whole TLV size.
        /// </summary>
        public static int DerFindNextElement(ref DerSearchRec rec) {
            int cls, num, content, len;
            bool cons;
            if (rec.data == null
                || !readHeader(rec.data, rec.next, rec.end, out cls, out cons, out num, out content, out len)) {
                rec.der = null;
                rec.size = 0;
                // Clearing data makes any further call keep returning DERRET_NOMORE.
                rec.data = null;
                return DERRET_NOMORE;
            }
            rec.der = new Pointer(rec.data, rec.next);
            // The size is header plus content. For 02 01 05 the size is 3, and next moves on 3
            // bytes.
            rec.size = content + len - rec.next;
            rec.next += rec.size;
            return DERRET_OK;
        }

        /// <summary>
        /// The whole TLVs of the children of the container the template names; null when it does
        /// not fit.
        /// </summary>
        internal static List<byte[]> DerGetChildren(byte[] d, string tpl) {
            DerSearchRec r;
            if (DerFindElementInit(d, tpl, out r) != DERRET_OK) {
                return null;
            }
            List<byte[]> res = new List<byte[]>();
            // An empty container gives an empty list, while a template that does not fit gives
            // null.
            while (DerFindNextElement(ref r) == DERRET_OK) {
                res.Add(r.der.Copy(r.size));
            }
            return res;
        }

        private static int getOid(byte[] d, int pos, string tpl, out string oid) {
            oid = null;
            Found f;
            int r = walk(d, pos, tpl, out f);
            if (r != DERRET_OK) {
                return r;
            }
            // The content bytes are decoded whatever the case of the last letter; an OID that
            // cannot be decoded counts as a mismatch.
            oid = decodeOid(d, f.content, f.len);
            return oid == null ? DERRET_NOMATCH : DERRET_OK;
        }

        public static int DerGetElementOid(Pointer p, string tpl, out string oid) {
            oid = null;
            return p == null ? DERRET_BADINPUT : getOid(p._data, p._pos, tpl, out oid);
        }

        public static int DerGetElementOid(byte[] d, string tpl, out string oid) {
            return getOid(d, 0, tpl, out oid);
        }

        private static int getBuf(byte[] d, int pos, string tpl, out byte[] buf) {
            buf = null;
            Found f;
            int r = walk(d, pos, tpl, out f);
            if (r != DERRET_OK) {
                return r;
            }
            int ofs, len;
            valueRange(f, out ofs, out len);
            // The buffer is a fresh copy, independent of d.
            buf = new byte[len];
            Array.Copy(d, ofs, buf, 0, len);
            return DERRET_OK;
        }

        public static int DerGetElementBuf(Pointer p, string tpl, out byte[] buf) {
            buf = null;
            return p == null ? DERRET_BADINPUT : getBuf(p._data, p._pos, tpl, out buf);
        }

        public static int DerGetElementBuf(byte[] d, string tpl, out byte[] buf) {
            return getBuf(d, 0, tpl, out buf);
        }

        private static int getInt(byte[] d, int pos, string tpl, out int val) {
            val = 0;
            Found f;
            int r = walk(d, pos, tpl, out f);
            if (r != DERRET_OK) {
                return r;
            }
            int ofs = f.content;
            int len = f.len;
            // Only 1 to 4 content bytes fit in an int; longer integers give DERRET_NOMATCH.
            if (len < 1 || len > 4) {
                return DERRET_NOMATCH;
            }
            // A negative value shorter than four bytes starts from -1, so the bits above the bytes
            // read stay set. Example: 02 01 FF gives -1 and 02 02 00 80 gives 128.
            int v = (d[ofs] & 0x80) != 0 && len < 4 ? -1 : 0;
            for (int i = 0; i < len; i++) {
                v = (v << 8) | d[ofs + i];
            }
            val = v;
            return DERRET_OK;
        }

        public static int DerGetElementInt(Pointer p, string tpl, out int val) {
            val = 0;
            return p == null ? DERRET_BADINPUT : getInt(p._data, p._pos, tpl, out val);
        }

        public static int DerGetElementInt(byte[] d, string tpl, out int val) {
            return getInt(d, 0, tpl, out val);
        }

        /// <summary>
        /// Gives a pointer at the content (upper case last letter) or at the whole element (lower
        /// case) and its length.
        /// </summary>
        public static int DerGetElementPtr(Pointer p, string tpl, out Pointer res, out int len) {
            res = null;
            len = 0;
            if (p == null) {
                return DERRET_BADINPUT;
            }
            Found f;
            int r = walk(p._data, p._pos, tpl, out f);
            if (r != DERRET_OK) {
                return r;
            }
            int ofs;
            valueRange(f, out ofs, out len);
            // The pointer shares p's array; nothing is copied.
            res = new Pointer(p._data, ofs);
            return DERRET_OK;
        }

        public static string TryGetElementOid(Pointer p, string tpl) {
            string oid;
            // Any failure code, bad input included, becomes null.
            return DerGetElementOid(p, tpl, out oid) == DERRET_OK ? oid : null;
        }

        public static byte[] TryGetElementBuf(byte[] d, string tpl) {
            byte[] buf;
            return DerGetElementBuf(d, tpl, out buf) == DERRET_OK ? buf : null;
        }

        /// <summary>
        /// Header plus length of the element at the position, read from its header only (a one
        /// byte tag); 0 when the header cannot be read.
        /// </summary>
        public static int DerGetTotalSize(Pointer p) {
            if (p == null || p._data == null) {
                return 0;
            }
            byte[] d = p._data;
            // The tag is taken as one byte, so the length starts at the next byte; the tag value
            // itself is not checked.
            int i = p._pos + 1;
            if (p._pos < 0 || i >= d.Length) {
                return 0;
            }
            int b = d[i++];
            if (b < 0x80) {
                return 2 + b;
            }
            int n = b & 0x7F;
            // Allows up to three length bytes. Only those bytes must lie within the array; the
            // content length is taken as read. Example: 30 82 01 00 gives 2+2+256 = 260.
            if (n == 0 || n > 3 || i + n > d.Length) {
                return 0;
            }
            int len = 0;
            for (int k = 0; k < n; k++) {
                len = (len << 8) | d[i++];
            }
            return 2 + n + len;
        }

        public static int DerGetTotalSize(byte[] d) {
            return d == null ? 0 : DerGetTotalSize(new Pointer(d));
        }
    }
}
