using System;
using System.Globalization;
using System.Numerics;

namespace ArCryptolib
{
	// Big integer with the Java-like members EccX962 and PaceEngine call.

	public class BigInt
	{
		public static readonly BigInt ZERO = new BigInt(BigInteger.Zero);
		public static readonly BigInt ONE = new BigInt(BigInteger.One);

		private readonly BigInteger v;

		private BigInt(BigInteger v)
		{
			this.v = v;
		}

		/// <summary>
		/// Reads the bytes as an unsigned big-endian number.
		/// </summary>
		public BigInt(byte[] bigEndian)
		{
			byte[] le = new byte[bigEndian.Length + 1];
			for (int i = 0; i < bigEndian.Length; i++) le[i] = bigEndian[bigEndian.Length - 1 - i];
			v = new BigInteger(le);
		}

		public BigInt(string digits, int radix)
		{
			if (radix != 16) throw new NotSupportedException();
			v = BigInteger.Parse("0" + digits, NumberStyles.AllowHexSpecifier);
		}

		public BigInt adds(BigInt b) { return new BigInt(v + b.v); }

		public BigInt subtract(BigInt b) { return new BigInt(v - b.v); }

		public BigInt multiply(BigInt b) { return new BigInt(v * b.v); }

		// Truncates toward zero.
		public BigInt divide(BigInt b) { return new BigInt(BigInteger.Divide(v, b.v)); }

		public BigInt modAdd(BigInt b, BigInt m) { return new BigInt(mod(v + b.v, m.v)); }

		public BigInt modMul(BigInt b, BigInt m) { return new BigInt(mod(v * b.v, m.v)); }

		private static BigInteger mod(BigInteger a, BigInteger m)
		{
			BigInteger r = BigInteger.Remainder(a, m);
			return r.Sign < 0 ? r + m : r;
		}

		public int signum() { return v.Sign; }

		// Two's complement view: a negative value has all high bits set.
		public bool testBit(int n) { return !(v >> n).IsEven; }

		public int compareTo(BigInt b) { return v.CompareTo(b.v); }

		// Bits without the sign bit, as in Java.
		public int bitLength()
		{
			BigInteger a = v.Sign < 0 ? -v - 1 : v;
			int n = 0;
			while (!a.IsZero) { a >>= 1; n++; }
			return n;
		}

		// Two's complement, big-endian, shortest form.
		public byte[] toByteArray()
		{
			byte[] b = v.ToByteArray();
			Array.Reverse(b);
			return b;
		}
	}
}
