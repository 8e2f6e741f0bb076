/*
 * Prime-field elliptic curve arithmetic with key generation, public key checks and ECDSA-style
 * verification. Configure a curve in one call with SetStdParams or SetStdParamsByEncodedOid, or
 * with SetBaseField, SetCurve and SetBasePoint in that order, as each needs the previous one.
 * Coordinates are word arrays, least significant word first, turned into BigInt per operation and
 * reduced modulo EcM by the Base helpers. ScalarMul runs a Montgomery ladder on projective x and Z
 * values and recovers y at the end; Check combines two such products with an affine addition.
 */
using System;
using System.Security.Cryptography;
using ArCryptolib;

namespace DalriVel
{
	// Implementation of elliptic curve signature primitives according to X9.62 standard

	public class EccX962
	{
		public const int PM_NIST_P192 = 8;
		public const int PM_BP_P192r1 = 9;
		public const int PM_NIST_P256 = 12;
		public const int PM_BP_P256r1 = 13;
		public const int PM_NIST_P384 = 15;
		public const int PM_BP_P384r1 = 16;

		// Bit size of field modulus
		private int keyLength = 0;
		/// <summary>
		/// Says whether EcP holds a usable base point; a new field or curve clears it.
		/// </summary>
		private bool BpPresent = false;
		private BigInt EcM;
		private BigInt EcA;
		private BigInt EcB;
		private BigInt EcN;
		internal EcPoint EcP;

		/// <summary>
		/// Bit 511, top of the 512-bit element width; MulSigned and ModInverse treat a BigInt with
		/// it set as negative.
		/// </summary>
		private const int NEGATIVE = 64 * 8 - 1;

		private RandomNumberGenerator Prng;

		public EccX962() { }

		public EccX962(RandomNumberGenerator rng)
			: this()
		{
			this.Prng = rng;
		}

		private BigInt BaseAdd(BigInt a, BigInt b)
		{
			return a.modAdd(b, EcM);
		}

		private BigInt BaseMul(BigInt a, BigInt b)
		{
			return a.modMul(b, EcM);
		}

		private BigInt BaseSquare(BigInt a)
		{
			return a.modMul(a, EcM);
		}

		/// <summary>
		/// Operands must lie in 0..EcM-1; a negative difference is lifted once, e.g. 2 - 5 mod 7 =
		/// -3 + 7 = 4.
		/// </summary>
		private BigInt BaseSub(BigInt a, BigInt b)
		{
			BigInt ret = a.subtract(b);
			if (a.compareTo(b) < 0) ret = ret.adds(EcM);
			return ret;
		}

		private BigInt MulSigned(BigInt a, BigInt b)
		{
			if (b.testBit(NEGATIVE))
			{
				BigInt v = BigInt.ZERO.subtract(b);
				v = a.multiply(v);
				return BigInt.ZERO.subtract(v);
			}
			else return a.multiply(b);
		}

		private BigInt BaseInverse(BigInt v)
		{
			return ModInverse(v, EcM);
		}

		/// <summary>
		/// Extended Euclid keeping only the coefficient of v; v = 0 gives 0. Example v = 3, mN = 7:
		/// quotients 2 and 3 leave b = -2, lifted to 5, and 3 * 5 = 15 = 1 mod 7.
		/// </summary>
		private BigInt ModInverse(BigInt v, BigInt mN)
		{
			BigInt a, b, q, r;
			BigInt x = v;
			BigInt y = mN;
			if (x.signum() == 0) return BigInt.ZERO;
			b = BigInt.ZERO; a = BigInt.ONE;
			while (x.signum() != 0)
			{
				q = y.divide(x);
				r = y.subtract(q.multiply(x));
				y = x; x = r; r = a;
				b = b.subtract(MulSigned(q, a)); a = b; b = r;
			}

			if (b.testBit(NEGATIVE)) b = b.adds(mN);
			return b;

		}

		/// <summary>
		/// One ladder step, with x0 the affine x of the fixed difference between the two points.
		/// (X, Z) becomes their sum, computed wholly from old values before being stored; (X2, Z2)
		/// becomes its own double.
		/// </summary>
		private void MAddDblP(ref BigInt X, ref BigInt Z, ref BigInt X2, ref BigInt Z2, BigInt x0)
		{
			// Add and double projective, EcP432
			BigInt a = BaseAdd(BaseMul(X, Z2), BaseMul(X2, Z));
			BigInt b = BaseAdd(BaseMul(X, X2), BaseMul(EcA, BaseMul(Z, Z2)));
			a = BaseMul(a, b); a = BaseAdd(a, a);
			b = BaseMul(EcB, BaseSquare(BaseMul(Z, Z2)));
			b = BaseAdd(b, b); b = BaseAdd(b, b);
			a = BaseAdd(a, b);
			b = BaseSquare(BaseSub(BaseMul(X, Z2), BaseMul(X2, Z)));
			b = BaseMul(x0, b);
			BigInt n_X = BaseSub(a, b);
			BigInt n_Z = BaseSquare(BaseSub(BaseMul(X, Z2), BaseMul(X2, Z)));
			X = n_X; Z = n_Z;
			a = BaseMul(X2, Z2);
			X2 = BaseSquare(X2); Z2 = BaseSquare(Z2);
			b = BaseMul(BaseMul(a, Z2), EcB);
			b = BaseAdd(b, b); b = BaseAdd(b, b); b = BaseAdd(b, b);
			n_X = BaseSub(X2, BaseMul(EcA, Z2));
			n_X = BaseSquare(n_X);
			n_X = BaseSub(n_X, b);
			a = BaseAdd(a, a); a = BaseAdd(a, a);
			b = BaseAdd(X2, BaseMul(EcA, Z2));
			a = BaseMul(a, b);
			b = BaseMul(BaseMul(EcB, Z2), Z2); b = BaseAdd(b, b); b = BaseAdd(b, b);
			n_Z = BaseAdd(a, b);
			X2 = n_X; Z2 = n_Z;
		}

		/// <summary>
		/// With (X1:Z1) = kP, (X2:Z2) = (k+1)P and (x0, y0) = P, X1 becomes the affine x and Z1 is
		/// overwritten with the affine y.
		/// </summary>
		private void Mxy(ref BigInt X1, ref BigInt Z1, BigInt X2, BigInt Z2, BigInt x0, BigInt y0)
		{
			BigInt a = BaseMul(BaseSquare(Z1), Z2);
			a = BaseMul(a, EcB);
			a = BaseAdd(a, a);
			BigInt b = BaseAdd(BaseMul(x0, X1), BaseMul(EcA, Z1));
			BigInt d = BaseAdd(X1, BaseMul(x0, Z1));
			b = BaseMul(Z2, BaseMul(b, d));
			a = BaseAdd(a, b);
			b = BaseSquare(BaseSub(X1, BaseMul(x0, Z1)));
			b = BaseMul(X2, b);
			a = BaseSub(a, b);
			b = BaseMul(BaseSquare(Z1), Z2);
			b = BaseMul(b, y0);
			b = BaseAdd(b, b);
			X1 = BaseMul(X1, BaseInverse(Z1));
			Z1 = BaseMul(a, BaseInverse(b));
		}

		/// <summary>
		/// Invariant: B minus A is P1, starting from A = (1:0) at infinity and B = P1. Example k =
		/// 2: leading zeros keep A at infinity, bit 1 gives A = P1 and B = 2P1, bit 0 gives A =
		/// 2P1. Only the low keyLength bits of k are read.
		/// </summary>
		public EcPoint ScalarMul(BigInt k, EcPoint P1)
		{
			// Compute e*P as (XP,ZP) using add-and-double algorithm and Montgomery
			// projective coordinates (XP/ZP=x).  Requires that P has Z-coordinate 1
			// and is in the normal range (0 .. q-1).  Result is also Z-normalised.
			BigInt x0 = elementToBigint(P1.x);
			BigInt y0 = elementToBigint(P1.y);
			BigInt XA = BigInt.ONE; BigInt ZA = BigInt.ZERO;
			BigInt XB = elementToBigint(P1.x); BigInt ZB = BigInt.ONE;
			for (int i = keyLength - 1; i >= 0; i--)
			{
				// Loop from bit (nlen - 1) downto bit 0 inclusive.
				if (k.testBit(i)) MAddDblP(ref XA, ref ZA, ref XB, ref ZB, x0);
				else MAddDblP(ref XB, ref ZB, ref XA, ref ZA, x0);
			}
			if (ZA.signum() == 0) return new EcPoint();
			// B at infinity means the result is -P1, so y is negated directly; ZB = 0 would zero
			// the denominator in Mxy.
			if (ZB.signum() == 0)
			{
				BigInt val = EcM.subtract(y0);
				return new EcPoint(P1.x, bigintToElement(val));
			}
			Mxy(ref XA, ref ZA, XB, ZB, x0, y0);

			// ZA now holds the affine y.
			return new EcPoint(bigintToElement(XA), bigintToElement(ZA));
		}

		/// <summary>
		/// Tangent slope s = (3x^2 + a) / (2y); the result overwrites P.
		/// </summary>
		private void AfDbl(EcPoint P)
		{
			// Direct affine doubling
			BigInt x0 = elementToBigint(P.x);
			BigInt y0 = elementToBigint(P.y);
			BigInt val = BaseSquare(x0);
			val = BaseAdd(BaseAdd(val, val), val);
			BigInt s = BaseMul(BaseAdd(val, EcA), BaseInverse(BaseAdd(y0, y0)));
			BigInt x3 = BaseSub(BaseSub(BaseSquare(s), x0), x0);
			val = BaseMul(s, BaseSub(x0, x3));
			BigInt y3 = BaseSub(val, y0);
			P.x = bigintToElement(x3);
			P.y = bigintToElement(y3);
		}

		/// <summary>
		/// Adds Q into P in place. Equal points are doubled; equal x with other y gives infinity,
		/// stored by zeroing P's words.
		/// </summary>
		public void AfSum(EcPoint P, EcPoint Q)
		{
			if (P.isInfinity())
			{
				P.update(Q.x, Q.y);
				return;
			}
			if (Q.isInfinity())
			{
				return;
			}
			// Direct affine addition.
			BigInt x0 = elementToBigint(P.x);
			BigInt y0 = elementToBigint(P.y);
			BigInt x1 = elementToBigint(Q.x);
			BigInt y1 = elementToBigint(Q.y);

			if (x0.compareTo(x1) == 0)
			{
				if (y0.compareTo(y1) == 0)
				{
					AfDbl(P);
				}
				else
				{
					// adding different y-wise, so infinity
					Array.Clear(P.x, 0, P.x.Length);
					Array.Clear(P.y, 0, P.y.Length);
				}
				return;
			}

			// Chord rule: x3 = s^2 - x0 - x1, y3 = s(x0 - x3) - y0.
			BigInt s = BaseMul(BaseSub(y1, y0), BaseInverse(BaseSub(x1, x0)));
			BigInt val = BaseSquare(s);
			BigInt x3 = BaseSub(BaseSub(val, x0), x1);
			val = BaseMul(s, BaseSub(x0, x3));
			BigInt y3 = BaseSub(val, y0);

			P.x = bigintToElement(x3);
			P.y = bigintToElement(y3);
		}

		// Internal functions: computation with element, BigInt, sequence of bytes

		// el[0] little endian, el byte-seq is big endian

		private BigInt elementToBigint(UInt32[] a)
		{
			// A leading zero byte keeps the top bit clear. Example: words {0x04030201} give bytes
			// 00 04 03 02 01.
			byte[] val = new byte[(a.Length * 4) + 1];
			for (int i = 0; i < val.Length - 1; i++) val[val.Length - 1 - i] = (byte)(a[i >> 2] >> ((i & 3) << 3));
			return new BigInt(val);
		}

		private UInt32[] bigintToElement(BigInt a)
		{
			// Always 16 words; only the lowest 64 bytes of a longer value are kept.
			UInt32[] ret = new UInt32[16];
			byte[] val = a.toByteArray();
			int len = val.Length;
			if (len > 64) len = 64;
			for (int i = 0; i < len; i++) ret[i >> 2] |= ((UInt32)val[val.Length - 1 - i]) << ((i & 3) << 3);
			return ret;
		}

		public byte[] toByteArray(UInt32[] El)
		{
			// Big-endian at a fixed keyLength/8 bytes, leading zeros kept, e.g. 32 bytes for a
			// 256-bit field.
			int bLen = keyLength / 8;
			byte[] ret = new byte[bLen];
			for (int i = 0; i < bLen; i++) ret[bLen - 1 - i] = (byte)(El[i >> 2] >> ((i & 3) << 3));
			return ret;
		}


		public bool SetBaseField(BigInt M)
		{
			// Set field modulus
			EcM = M;
			// Rounds up to whole bytes: 255 bits give 256, 521 give 528; ScalarMul uses it as its
			// bit count.
			keyLength = ((EcM.bitLength() + 7) & -8);
			BpPresent = false;
			return true;
		}

		public bool SetCurve(BigInt A, BigInt B, BigInt N)
		{
			// Define elliptic curve
			if (EcM == null) return false;
			// Not checking for generator
			EcA = A;
			EcB = B;
			EcN = N;
			BpPresent = false;
			return true;
		}

		private bool PointOnCurve(EcPoint P)
		{
			if (P == null) return false;
			BigInt x = elementToBigint(P.x);
			BigInt y = elementToBigint(P.y);
			//  e.g. y^2 - x^3 - ax - b
			BigInt val = BaseMul(BaseSquare(x), x);
			val = BaseAdd(val, BaseMul(EcA, x));
			val = BaseAdd(val, EcB);
			val = BaseSub(BaseSquare(y), val);
			return (val.signum() == 0);
		}

		public void SetStdParams(int PM_id)
		{
			// Reset first, so an unhandled id throws with keyLength 0 and other fields unchanged;
			// GeneratePrivateKey then returns null.
			keyLength = 0;
			switch (PM_id)
			{
				case PM_NIST_P256:
					// NIST P-256
					keyLength = 256;
					EcM = new BigInt("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF", 16);
					EcA = new BigInt("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFC", 16);
					EcB = new BigInt("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B", 16);
					EcN = new BigInt("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551", 16);
					EcP = new EcPoint("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296", "4FE19AAE2400F1A8BAF430290F784A84A72102FCF3280F09FFEAC1E946969D59");
					BpPresent = true;
					break;
				case PM_BP_P256r1:
					// Brainpool P256r1
					keyLength = 256;
					EcM = new BigInt("A9FB57DBA1EEA9BC3E660A909D838D726E3BF623D52620282013481D1F6E5377", 16);
					EcA = new BigInt("7D5A0975FC2C3057EEF67530417AFFE7FB8055C126DC5C6CE94A4B44F330B5D9", 16);
					EcB = new BigInt("26DC5C6CE94A4B44F330B5D9BBD77CBF958416295CF7E1CE6BCCDC18FF8C07B6", 16);
					EcN = new BigInt("A9FB57DBA1EEA9BC3E660A909D838D718C397AA3B561A6F7901E0E82974856A7", 16);
					EcP = new EcPoint("8BD2AEB9CB7E57CB2C4B482FFC81B7AFB9DE27E1E3BD23C23A4453BD9ACE3262", "547507712E43DB764472A74C538F6D41CC840A411E365FAA68C38E9242A19975");
					BpPresent = true;
					break;
				default:
					throw new NotSupportedException();
			}
		}

		public bool SetStdParamsByEncodedOid(byte[] oid, int oidPos)
		{
			// Needs ten bytes from oidPos; only bytes 7, 8 and 9 equal to 3, 1 and 7 select a
			// curve, else false with state unchanged.
			if (oid.Length < oidPos + 10) return false;
			if (oid[oidPos + 7] != 3 || oid[oidPos + 8] > 1) return false;
			if (oid[oidPos + 8] == 1 && oid[oidPos + 9] == 7)
			{
				SetStdParams(PM_NIST_P256);
				return true;
			}
			return false;
		}

		public bool SetBasePoint(EcPoint P)
		{
			// Set base point, this function verifies key on curve
			if (keyLength == 0) return false;
			if (!PointOnCurve(P)) return false;
			EcP = P.newCopy();
			BpPresent = true;
			return true;
		}

		/// <summary>
		/// Result is below 2^np and so below n. Example, 256-bit n: np = 255, 32 random bytes, the
		/// most significant masked with 0x7F, reversed behind a zero byte.
		/// </summary>
		private BigInt IntGenRandom()
		{
			int np = EcN.bitLength() - 1;
			int nLen = (np + 7) >> 3;
			byte[] val = new byte[nLen];
			byte[] val2 = new byte[nLen + 1];

			Prng.GetBytes(val);
			val[nLen - 1] &= (byte)(0xff >> ((nLen << 3) - np));
			for (int i = 0; i < nLen; i++) val2[1 + i] = val[nLen - 1 - i];
			return new BigInt(val2);
		}

		public bool VerifyPublicKeyPartial(EcPoint Q)
		{
			// Partial public key verification: checks for being proper point on curve and not 
			// identity element
			if (EcN.signum() == 0) return false;
			if (Q.isInfinity()) return false;
			if (!PointOnCurve(Q)) return false;
			return true;
		}

		public bool VerifyPublicKey(EcPoint Q)
		{
			// Public key verification : calls Partial key verification and verifies that q * P = identity element
			if (!VerifyPublicKeyPartial(Q)) return false;
			// n times Q must come out as infinity.
			return ScalarMul(EcN, Q).isInfinity();
		}

		public BigInt GeneratePrivateKey()
		{
			if (keyLength == 0 || Prng == null) return null;
			BigInt d;
			// Redraws until nonzero, so d lies in 1 .. 2^(bits of n - 1) - 1.
			do
			{
				d = IntGenRandom();
			}
			while (d.signum() == 0); // secret key d should not be empty
			return d;
		}

		public EcPoint CalcPublicKey(BigInt d)
		{
			if (!BpPresent) return null;
			return ScalarMul(d, EcP);
		}

		public bool Check(EcPoint Q, byte[] hash, BigInt vr, BigInt vs)
		{
			// Fails before any curve work unless a base point is set and 1 <= r, s < n.
			if (!BpPresent || vr == null || vs == null) return false;
			if (vr.signum() == 0 || vs.signum() == 0) return false;
			if (vr.compareTo(EcN) >= 0 || vs.compareTo(EcN) >= 0) return false;

			// The hash is read as a big-endian integer; of a hash longer than n only the leftmost
			// bits, as many as n has, are kept. Then e is reduced mod n.
			BigInt e = new BigInt(hash);
			// Example: a 48-byte hash with 256-bit n gives excess 128, divisor 01 plus 16 zero
			// bytes = 2^128, keeping the top 256 bits.
			int excess = hash.Length * 8 - EcN.bitLength();
			if (excess > 0)
			{
				byte[] shift = new byte[excess / 8 + 1];
				shift[0] = (byte)(1 << (excess % 8));
				e = e.divide(new BigInt(shift));
			}
			e = e.modMul(BigInt.ONE, EcN);       // e = e mod n
			BigInt w = ModInverse(vs, EcN);         // inverse of vs mod n
			BigInt u2 = vr.modMul(w, EcN);       // u2 = vr * vs^-1 mod n
			BigInt u1 = e.modMul(w, EcN);        // u1 = e * vs^-1 mod n

			// ScalarMul returns a fresh point, so AfSum may overwrite R.
			EcPoint R = ScalarMul(u1, EcP);      // u1 * P
			AfSum(R, ScalarMul(u2, Q));          // u1 * P + u2 * Q

			if (R.isInfinity()) return false;

			BigInt x1 = elementToBigint(R.x);
			x1 = x1.modAdd(BigInt.ZERO, EcN);    // x1 = x_V mod n
			return (vr.compareTo(x1) == 0);
		}
	}
}
