/*
 * Computes block-cipher MACs for the BridaVia digest interface: an AES CMAC and a DES or
 * triple-DES CBC-MAC with a choice of final padding. Both classes XOR input byte by byte into the
 * chaining block sync. They encrypt it only when a further byte arrives, so the last block is
 * still open when getDigest runs. getDigest finishes and encrypts that block, returns its first
 * macSize bytes, and zeroes sync and ivPos.
 */
using System;

using System.Security.Cryptography;

namespace BridaVia2
{
	/// <summary>
	/// keyLen is in bits, and only the first keyLen/8 bytes of keyOctets are used; macSize above 16
	/// makes the copy in getDigest fail.
	/// </summary>
	class MacingAesCMAC : BridaVia.Algorithms.MessageDigestAlg
	{
		int keyLength;
		byte[] key;
		byte[] sync;
		int macSize;
		int ivPos;
		Rijndael aes;
		ICryptoTransform cpt;
		public MacingAesCMAC(int keyLen, int macSize, byte[] param, byte[] keyOctets)
		{
			this.keyLength = keyLen;
			this.macSize = macSize;
			this.key = new byte[keyLen / 8];
			Array.Copy(keyOctets, key, keyLen / 8);
			sync = new byte[16];
			// A 16-byte param is taken whole; another param starting with 0x04 gives the 16 bytes
			// after its first two; otherwise sync starts at zero.
			if (param != null)
			{
				if (param.Length == 16)
				{
					Array.Copy(param, 0, sync, 0, 16);
				}
				else if (param[0] == 0x04)
				{
					Array.Copy(param, 2, sync, 0, 16);
				}
			}

			aes = Rijndael.Create();
			aes.BlockSize = 128;
			aes.FeedbackSize = 128;
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			cpt = aes.CreateEncryptor(key, null);
			ivPos = 0;
		}

		public override string getOid()
		{
			switch (keyLength)
			{
				case 128:
					return "2.16.840.1.101.3.4.1.2";
				case 192:
					return "2.16.840.1.101.3.4.1.22";
				case 256:
					return "2.16.840.1.101.3.4.1.42";
				default:
					return null;
			}
		}

		public override byte[] getParams()
		{
			return null;
		}

		public override int getBlockSize()
		{
			return 16;
		}

		/// <summary>
		/// Doubling in GF(2^128): shift left one bit and, if the top bit was set, XOR 0x87
		/// into the last byte.
		/// </summary>
		private void subkeyMulx(byte[] subkey)
		{
			// Works in place; each byte gains the top bit of the next as its low bit. Example:
			// subkey[0] = 0x80 gives xor = 0x87, 0x7F gives 0.
			int xor = (subkey[0] >> 7) * 0x87;
			for (int i = 0; i < 15; i++)
			{
				subkey[i] = (byte)((subkey[i] << 1) | (subkey[i + 1] >> 7));
			}
			subkey[15] = (byte)((subkey[15] << 1) ^ xor);
		}

		public override void update(Byte[] data)
		{
			update(data, 0, data.Length);
		}

		public override void update(Byte[] data, int ofs, int len)
		{
			while (len > 0)
			{
				// Exactly 16 input bytes leave ivPos at 16 with nothing encrypted, so getDigest
				// can treat the block as a complete last block.
				if (ivPos == 16)
				{
					cpt.TransformBlock(sync, 0, 16, sync, 0);
					ivPos = 0;
				}
				sync[ivPos++] ^= data[ofs++];
				len--;
			}
		}

		public override byte[] getDigest()
		{
			// Encrypting the zero block gives L; one doubling gives the subkey for a complete last
			// block, a second doubling the one for a padded block.
			byte[] subkey = new byte[16];
			cpt.TransformBlock(subkey, 0, 16, subkey, 0);
			subkeyMulx(subkey);
			// Also taken for empty input (ivPos 0). The 0x80 marks the end, and the untouched rest
			// of the block acts as zero padding.
			if (ivPos < 16)
			{
				sync[ivPos] ^= 0x80;
				subkeyMulx(subkey);
			}
			for (int i = 0; i < 16; i++)
			{
				sync[i] ^= subkey[i];
			}
			cpt.TransformBlock(sync, 0, 16, sync, 0);
			byte[] hash = new byte[this.macSize];
			Array.Copy(sync, hash, this.macSize);
			Array.Clear(sync, 0, sync.Length);
			ivPos = 0;
			return hash;
		}
	}

	/// <summary>
	/// CBC-MAC over 8-byte blocks with keySize in bytes. 8 uses DES and 24 three-key triple DES
	/// throughout; 16 chains with DES under the first 8 key bytes and uses two-key triple DES for
	/// the final block only.
	/// </summary>
	class MacingDes3SMAC : BridaVia.Algorithms.MessageDigestAlg
	{
		int keySize, macSize, padding, ivPos;
		byte[] sync;
		ICryptoTransform cpt, cptS3;
		public MacingDes3SMAC(int keySize, int macSize, int padding, byte[] param, byte[] keyOctets)
		{
			this.keySize = keySize;
			this.macSize = macSize;
			this.padding = padding;
			sync = new byte[8];
			if (param != null)
			{
				if (param.Length == 8)
				{
					Array.Copy(param, 0, sync, 0, 8);
				}
				else if (param[0] == 0x04)
				{
					Array.Copy(param, 2, sync, 0, 8);
				}
			}
			switch (keySize)
			{
				case 8:
					{
						byte[] key = new byte[8];
						Array.Copy(keyOctets, key, 8);
						DES des = DES.Create();
						des.Mode = CipherMode.ECB;
						des.Padding = PaddingMode.None;
						cpt = des.CreateEncryptor(key, null);
					}
					break;
				case 16:
					{
						byte[] key = new byte[8];
						Array.Copy(keyOctets, key, 8);
						DES des = DES.Create();
						des.Mode = CipherMode.ECB;
						des.Padding = PaddingMode.None;
						cpt = des.CreateEncryptor(key, null);

						key = new byte[16];
						Array.Copy(keyOctets, key, 16);
						TripleDES tdes = TripleDES.Create();
						// 16 bytes times 8 gives 128 bits, the two-key form.
						tdes.KeySize = keySize * 8;
						tdes.Mode = CipherMode.ECB;
						tdes.Padding = PaddingMode.None;
						cptS3 = tdes.CreateEncryptor(key, null);
					}
					break;
				case 24:
					{
						byte[] key = new byte[24];
						Array.Copy(keyOctets, key, 24);
						TripleDES tdes = TripleDES.Create();
						tdes.KeySize = keySize * 8;
						tdes.Mode = CipherMode.ECB;
						tdes.Padding = PaddingMode.None;
						cpt = tdes.CreateEncryptor(key, null);
					}
					break;
			}
			ivPos = 0;
		}

		public override string getOid()
		{
			switch (keySize)
			{
				case 8:
					return "1.3.14.3.2.7";
				case 16:
					return "1.2.840.113549.3.7";
				case 24:
					return "1.2.840.113549.3.7";
				default:
					return null;
			}
		}

		public override byte[] getParams()
		{
			return null;
		}

		public override int getBlockSize()
		{
			return 8;
		}

		public override void update(Byte[] data)
		{
			update(data, 0, data.Length);
		}

		public override void update(Byte[] data, int ofs, int len)
		{
			while (len > 0)
			{
				if (ivPos == 8)
				{
					cpt.TransformBlock(sync, 0, 8, sync, 0);
					ivPos = 0;
				}
				sync[ivPos++] ^= data[ofs++];
				len--;
			}
		}

		public override byte[] getDigest()
		{
			switch ((BridaVia.Algorithms.MessageDigestAlg.Padding)(padding))
			{
				// The last block is used as it stands; a partial one is thus zero-padded, and
				// empty input encrypts the starting value.
				case BridaVia.Algorithms.MessageDigestAlg.Padding.none:
					break;
				case BridaVia.Algorithms.MessageDigestAlg.Padding.b80_00:   // ISO9797 Padding method 2
					// A full pending block is encrypted first so the marker opens a new block.
					// Example: 8 input bytes add a block of 0x80 and seven zeros.
					if (ivPos == 8)
					{
						cpt.TransformBlock(sync, 0, 8, sync, 0);
						ivPos = 0;
					}
					sync[ivPos++] ^= 0x80;
					break;
				case BridaVia.Algorithms.MessageDigestAlg.Padding.bxx:      // each padding byte holds the count of missing bytes
					if (ivPos == 8)
					{
						cpt.TransformBlock(sync, 0, 8, sync, 0);
						ivPos = 0;
					}
					// Example: ivPos 5 gives pad 3, XORed into bytes 5 to 7; after a full block, a
					// whole block of eights is added.
					byte pad = (byte)(8 - ivPos);   // number of missing bytes
					while (ivPos < 8)
						sync[ivPos++] ^= pad;
					break;
			}

			if (keySize == 16)
				cptS3.TransformBlock(sync, 0, 8, sync, 0);
			else cpt.TransformBlock(sync, 0, 8, sync, 0);
			byte[] hash = new byte[macSize];
			Array.Copy(sync, hash, macSize);
			Array.Clear(sync, 0, sync.Length);
			ivPos = 0;
			return hash;
		}
	}
}
