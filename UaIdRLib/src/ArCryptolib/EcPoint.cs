/*
 * Holds an elliptic-curve point as two arrays of 32-bit words, built from word arrays, big-endian
 * bytes or hex strings; the infinity test and Equals compare every word, and update clones its
 * inputs.
 */
using System;

namespace ArCryptolib
{
	// Affine point with coordinates as 16 words, word 0 least significant; all zero is infinity.

	public class EcPoint
	{
		/// <summary>
		/// Sixteen words hold up to 512 bits per coordinate.
		/// </summary>
		private const int WORDS = 16;

		public UInt32[] x;
		public UInt32[] y;

		public EcPoint()
		{
			x = new UInt32[WORDS];
			y = new UInt32[WORDS];
		}

		public EcPoint(UInt32[] x, UInt32[] y)
			: this()
		{
			update(x, y);
		}

		// Big-endian coordinates.
		public EcPoint(byte[] x, byte[] y)
			: this()
		{
			fromBytes(x, this.x);
			fromBytes(y, this.y);
		}

		public EcPoint(string hexX, string hexY)
			: this(new BigInt(hexX, 16).toByteArray(), new BigInt(hexY, 16).toByteArray())
		{
		}

		private static void fromBytes(byte[] b, UInt32[] el)
		{
			int len = b.Length;
			if (len > WORDS * 4) len = WORDS * 4;
			// Byte i, counted from the end, goes to word i/4 at bit 8*(i%4): bytes 01 02 03 04 05
			// give word 0 = 0x02030405 and word 1 = 0x01. Bytes before the last 64 are dropped,
			// and the OR needs the zeroed arrays from this().
			for (int i = 0; i < len; i++) el[i >> 2] |= ((UInt32)b[b.Length - 1 - i]) << ((i & 3) << 3);
		}

		public bool isInfinity()
		{
			for (int i = 0; i < x.Length; i++)
				if (x[i] != 0) return false;
			for (int i = 0; i < y.Length; i++)
				if (y[i] != 0) return false;
			return true;
		}

		// Copies the words, so the point never shares arrays with the caller.
		public void update(UInt32[] x, UInt32[] y)
		{
			this.x = (UInt32[])x.Clone();
			this.y = (UInt32[])y.Clone();
		}

		public EcPoint newCopy()
		{
			return new EcPoint(x, y);
		}

		public override bool Equals(object obj)
		{
			EcPoint p = obj as EcPoint;
			if (p == null || p.x.Length != x.Length || p.y.Length != y.Length) return false;
			for (int i = 0; i < x.Length; i++)
				if (x[i] != p.x[i]) return false;
			for (int i = 0; i < y.Length; i++)
				if (y[i] != p.y[i]) return false;
			return true;
		}

		public override int GetHashCode()
		{
			// Uses only word 0 of each coordinate, which equal points share, so it agrees with
			// Equals.
			return (int)(x[0] ^ y[0]);
		}
	}
}
