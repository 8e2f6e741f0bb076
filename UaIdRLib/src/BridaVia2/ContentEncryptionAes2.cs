using System;
using System.Security.Cryptography;
using BridaVia;
using BridaVia.Algorithms;


namespace BridaVia2
{
 /// <summary>
 /// AES content encryption for secure messaging. The transform is built lazily on first use, so one
 /// instance only ever encrypts or only ever decrypts.
 /// </summary>
 internal class ContentEncryptionAes2 : ContentEncryptionAlg
 {

  private int keyLength;
  private int mode;
  private int feedBackLen;
  private int direction;
  private byte[] key;
  private Rijndael aes;

  private ICryptoTransform cpt;
  private byte[] sync = new byte[16];

#region "public"

  public ContentEncryptionAes2(int keyLen, int mode, int padding, byte[] param, byte[] keyOctets) {

   keyLength = keyLen;
   this.mode = mode;
   feedBackLen = 128;
   direction = 0;

   if (param != null) {
    // A bare octet string carries the IV after its tag and length byte: 0x04, 0x10, then 16 IV
    // octets.
    if (param[0] == 0x04) {
     Array.Copy(param, 2, sync, 0, 16);
    }
    // Sequence form: 0x30 len 0x04 0x10 IV[16], then an optional INTEGER with the feedback size.
    // When the length byte exceeds 18, the last content byte (index len+1) is read as the feedback
    // size.
    if (param[0] == 0x30) {
     Array.Copy(param, 4, sync, 0, 16);
     if (param[1] > 18) {
      feedBackLen = param[param[1] + 1];
     }
    }
   }

   // keyLen is in bits, so a 128-bit key copies 16 octets. keyOctets must hold at least that many
   // or Array.Copy throws.
   key = new byte[keyLen/8];
   Array.Copy(keyOctets, key, keyLen/8);

   aes = Rijndael.Create();
   aes.BlockSize = 128;
   // FeedbackSize only matters for CFB; the default 128 gives full-block feedback.
   aes.FeedbackSize = feedBackLen;

   switch (mode) {
    case 1: 
     aes.Mode = CipherMode.ECB;
     // Any padding value other than 0 or 7 keeps the library default padding.
     if (padding==0) aes.Padding = PaddingMode.None;
     if (padding==7) aes.Padding = PaddingMode.PKCS7;
     break;
    case 2: 
     aes.Mode = CipherMode.CBC;
     if (padding==0) aes.Padding = PaddingMode.None;
     if (padding==7) aes.Padding = PaddingMode.PKCS7;
     break;
    case 3: 
     // Stream modes use zero padding internally; the Final methods cut the output back to the
     // input length. The platform's AES has no OFB, so initKey runs OFB on its ECB encryptor.
     aes.Mode = CipherMode.ECB;
     aes.Padding = PaddingMode.Zeros;
     break;
    case 4:
     aes.Mode = CipherMode.CFB;
     aes.Padding = PaddingMode.Zeros;
     break;
   }

  } // end of AES Constructor


  ~ContentEncryptionAes2() {
   if (key != null) Array.Clear(key,0,key.Length);
  }


// --------------------------------------------------------------------------------------
  public override string getOid() {
//
//	returns  OID   -  string representing the OID of the Encrytion algorithm
//  
   // The OID is picked by key bits plus mode, e.g. 192 + 2 (CBC) gives the ".22" arc. An unlisted
   // combination returns null.
   switch (keyLength + mode) {
   // 128
    case 128 + 1: return "2.16.840.1.101.3.4.1.1";
    case 128 + 2: return "2.16.840.1.101.3.4.1.2";
    case 128 + 3: return "2.16.840.1.101.3.4.1.3";
    case 128 + 4: return "2.16.840.1.101.3.4.1.4";
   // 192
    case 192 + 1: return "2.16.840.1.101.3.4.1.21";
    case 192 + 2: return "2.16.840.1.101.3.4.1.22";
    case 192 + 3: return "2.16.840.1.101.3.4.1.23";
    case 192 + 4: return "2.16.840.1.101.3.4.1.24";
   // 256
    case 256 + 1: return "2.16.840.1.101.3.4.1.41";
    case 256 + 2: return "2.16.840.1.101.3.4.1.42";
    case 256 + 3: return "2.16.840.1.101.3.4.1.43";
    case 256 + 4: return "2.16.840.1.101.3.4.1.44";
    default:
     return null;
   }
  }

// ------------------------------------------------------------------
  public override byte[] getParams() {
//
//	returns PARAM  -  byte array representing the encoded paramaters of an object of this class
//  
   byte [] param;

   // CFB parameters also encode the feedback size as an INTEGER. A value of 128 or more needs a
   // leading zero octet so it is not read as negative, hence len 2. The sequence length is 20 +
   // len: 18 octets for the IV string plus 2 + len for the INTEGER.
   if (mode == 4) {
    int len = 1;
    if (feedBackLen >=128) len = 2;
    // Only the last content octet is written. For len 2 the zero octet at index 22 comes from
    // array initialisation.
    param = new byte[22 + len];
    param[0] = 0x30;
    param[1] = (byte)(20 + len);
    param[2] = 0x04;  // octetstring
    param[3] = 16;  
    Array.Copy(sync,0,param,4,16);
    param[20] = 0x02; 
    param[21] = (byte)len;
    param[21 + len] = (byte)feedBackLen;
    return param;
   } 
   param = new byte[18];
   param[0] = 0x04;  // octetstring
   param[1] = 16;  
   Array.Copy(sync,0,param,2,16);
   return param;
  }

// ------------------------------------------------------------------
  public override byte[] getKeyOctets() {
//
//	returns KeyOctets  -  byte array representing the secret key of an object of this class
//  
   return key;
  }

// ------------------------------------------------------------------
  public override int getKeySize() {
//
//	returns keySize  -  size in octets of the secret key of an object of this class
//  
   return (keyLength/8);
  }


  /// <summary>
  /// 1 = encrypt, any other value = decrypt. The IV in sync is bound to the transform here, so
  /// later parameter changes have no effect.
  /// </summary>
  private void initKey(int algDirection) {

   direction = algDirection;
   if (mode == 3) cpt = new OfbTransform(aes.CreateEncryptor(key, null), sync);   // OFB in both directions
   else if (direction == 1) cpt = aes.CreateEncryptor(key, sync);   // 1 - encrypt
   else cpt = aes.CreateDecryptor(key, sync);                  // 2 - decrypt

  }  // end of initKey


// ----------------------------------------------------------------------
  public override void encrypt(byte[] data, int dataPos, int dataSize, out int outSize) {
//
//	encrypt  -  byte array .data is encrypted beginning at .dataPos  using .dataSize octets.
//		Then output actual   is assigned to .outSize".hardcore" in-place encryption.
//
   if (direction == 0) initKey(1);
   // Output is written over the input. dataSize must be a whole number of 16-octet blocks.
   outSize = cpt.TransformBlock(data, dataPos, dataSize, data, dataPos);

  }  // end of encrypt


// ----------------------------------------------------------------------
  public override void encryptFinal(byte[] data, int dataPos, int dataSize, out int outSize) {
   // arguments are the same as  encrypt

   if (direction == 0) initKey(1);

   outSize = 0;

   // Everything except the last up to 32 octets is processed as whole blocks. For 70 octets, 64 go
   // through TransformBlock and 6 go to TransformFinalBlock.
   if (dataSize > 32) {
    int tailLength = dataSize % 32;
    outSize = cpt.TransformBlock(data, dataPos, dataSize - tailLength, data, dataPos);
    dataPos += dataSize - tailLength;
    dataSize = tailLength;
   }

   byte[] lastBlock = cpt.TransformFinalBlock(data, dataPos, dataSize);
  
   // ECB/CBC output may be longer than the input by a padding block, so the caller's buffer must
   // have room past dataSize.
   if (mode <= 2) { // padding uses a full block
    outSize += lastBlock.Length;
    Array.Copy(lastBlock, 0, data, dataPos, lastBlock.Length);
    return;
   }

   // OFB/CFB zero-pad to a block; only as many output octets as input are kept.
   if (dataSize > 0) { // cut padding
    outSize += dataSize;
    Array.Copy(lastBlock, 0, data, dataPos, dataSize);
   }

  } // end of encryptFinal


// ----------------------------------------------------------------------
  public override void decrypt(byte[] data, int dataPos, int dataSize, out int outSize) {
//
//	decrypt  -  byte array .data is decrypted beginning at .dataPos  using .dataSize octets.
//		Then output actual  is assigned to .outSize.  Hardcore" in-place decryption.
//

   if (direction == 0) initKey(2);

   // A separate output buffer is used, so the in-place result is copied back portion by portion.
   // The buffer is cleared afterwards because it held plaintext.
   byte [] work = new byte[128];  // decrypt in portions of up to 128 octets
   outSize= 0;
   int outPos = dataPos;
   while (dataSize > 0 ) {
    int portion = 128;
    if (portion > dataSize) portion= dataSize;
    int len = cpt.TransformBlock(data, dataPos, portion, work, 0);
    Array.Copy(work, 0, data, outPos, len);
    outPos += len;
    outSize += len;
    dataPos += portion;
    dataSize -= portion;
   }
   Array.Clear(work,0,128);
  }  // end of decrypt

// ----------------------------------------------------------------------
  public override void decryptFinal(byte[] data, int dataPos, int dataSize, out int outSize) {
   // arguments are the same as  decrypt

   if (direction == 0) initKey(2);

   outSize = 0;
   int outPos = dataPos;

   if (dataSize > 32) {
    int tailLength = dataSize % 32;
    // Passing outSize here sets it to the length produced so far; the tail results are then added
    // to it.
    decrypt(data, dataPos, dataSize - tailLength, out outSize);
    dataPos += dataSize - tailLength;
    outPos += outSize;
    dataSize = tailLength;
   }
 
   if (mode <= 2) { // padding uses a full block
    byte[] lastBlock = cpt.TransformFinalBlock(data, dataPos, dataSize);
    outSize += lastBlock.Length;
    Array.Copy(lastBlock, 0, data, outPos, lastBlock.Length);
    Array.Clear(lastBlock,0,lastBlock.Length);
    return;
   }

   if (dataSize > 0) { // cut padding
    // The tail is zero-extended to whole blocks, e.g. 6 octets become (6+15)&-16 = 16. Only the
    // first 6 decrypted octets are kept.
    byte[] work = new byte[32];   // tail padded up to whole blocks
    Array.Copy(data, dataPos, work, 0, dataSize);
    byte[] lastBlock = cpt.TransformFinalBlock(work, 0, (dataSize+15)&(-16) );
    outSize += dataSize;
    Array.Copy(lastBlock, 0, data, outPos, dataSize);
    Array.Clear(lastBlock,0,lastBlock.Length);
   }

  }  // end of decryptFinal


// ----------------------------------------------------------------------
  public override int encrypt(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos) {
//
//	encrypt  -  byte array .indata is encrypted beginning at .indataPos  using .indataSize octets.
//		output is stored in .outdata beginning at  .outdataPos
//		.DataSize must be a multiple of BlockSize  ( =16 octets )
//		The method returns outSize
//
   if (direction == 0) initKey(1);
   // Block modes write straight into outdata at any offset.
   if (mode <=2 ) return	cpt.TransformBlock(indata, indataPos, indataSize, outdata, outdataPos);

   // at OFB and CFB  bad. library bug
   if (outdataPos == 0) return	cpt.TransformBlock(indata, indataPos, indataSize, outdata, outdataPos);

   byte[] work = new byte[indataSize];
   int outSize = cpt.TransformBlock(indata, indataPos, indataSize, work, 0);
   Array.Copy(work, 0, outdata, outdataPos, outSize);
   return outSize;
  }

// ------------------------------------------------------------------------
  public override int encryptFinal(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos) {
   // arguments are the same as  encrypt

   if (direction == 0) initKey(1);

   // Stream mode with a non-zero output offset handles all input in one final call and returns
   // exactly indataSize octets.
   if (mode > 2 )
    if (outdataPos != 0) {  // very bad performance
     byte[] lastBlock = cpt.TransformFinalBlock(indata, indataPos, indataSize);
     Array.Copy(lastBlock, 0, outdata, outdataPos, indataSize);
     return indataSize;
    }

   int outSize = 0;
   if (indataSize > 32) {
    int tailLength = indataSize % 32;
    outSize = cpt.TransformBlock(indata, indataPos, indataSize - tailLength, outdata, outdataPos);
    indataPos += indataSize - tailLength;
    indataSize = tailLength;
   }
   byte[] finalBlock = cpt.TransformFinalBlock(indata, indataPos, indataSize);
  
   if (mode <= 2) { // padding uses a full block
    Array.Copy(finalBlock, 0, outdata, outdataPos + outSize, finalBlock.Length);
    outSize += finalBlock.Length;
    return outSize;
   }

   if (indataSize > 0) { // cut padding
    Array.Copy(finalBlock, 0, outdata, outdataPos + outSize, indataSize);
    outSize += indataSize;
   }

   return outSize;
  }


// ------------------------------------------------------------------------
  public override int decrypt(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos) {
   // arguments are the same as  encrypt

   if (direction == 0) initKey(2);

   return cpt.TransformBlock(indata, indataPos, indataSize, outdata, outdataPos);

  }  // end of decrypt


// ------------------------------------------------------------------------
  public override int decryptFinal(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos) {
   // arguments are the same as  encrypt

   if (direction == 0) initKey(2);

   int outSize = 0;
   if (indataSize > 32) {
    int tailLength = indataSize % 32;
    outSize = cpt.TransformBlock(indata, indataPos, indataSize - tailLength, outdata, outdataPos);
    indataPos += indataSize - tailLength;
    indataSize = tailLength;
   }

   // Block modes return the padded or unpadded final block as is; the returned length may differ
   // from the input tail.
   if (mode <= 2) { // padding uses a full block
    byte[] lastBlock = cpt.TransformFinalBlock(indata, indataPos, indataSize);
    Array.Copy(lastBlock, 0, outdata, outdataPos + outSize, lastBlock.Length);
    Array.Clear(lastBlock,0,lastBlock.Length);
    outSize += lastBlock.Length;
    return outSize;
   }

   if (indataSize > 0) { // cut Padding
    byte[] work = new byte[32];   // tail padded up to whole blocks
    Array.Copy(indata, indataPos, work, 0, indataSize);
    byte[] lastBlock = cpt.TransformFinalBlock(work, 0, (indataSize+15)&(-16) );
    Array.Copy(lastBlock, 0, outdata, outdataPos + outSize, indataSize);
    Array.Clear(lastBlock,0,lastBlock.Length);
    outSize += indataSize;
   }

   return outSize;
  }   // end of decryptFinal


#endregion

  /// <summary>
  /// OFB with full-block feedback: the data is XORed with the successive encryptions of the IV.
  /// The final block may be short and gives as many octets as it takes.
  /// </summary>
  private class OfbTransform : ICryptoTransform {
   private ICryptoTransform ecb;
   private byte[] register;

   public OfbTransform(ICryptoTransform ecb, byte[] iv) {
    this.ecb = ecb;
    register = (byte[])iv.Clone();
   }

   public int InputBlockSize { get { return 16; } }
   public int OutputBlockSize { get { return 16; } }
   public bool CanTransformMultipleBlocks { get { return true; } }
   public bool CanReuseTransform { get { return false; } }

   public int TransformBlock(byte[] inBuf, int inPos, int count, byte[] outBuf, int outPos) {
    for (int i = 0; i < count; i++) {
     if ((i & 15) == 0) register = ecb.TransformFinalBlock(register, 0, 16);
     outBuf[outPos + i] = (byte)(inBuf[inPos + i] ^ register[i & 15]);
    }
    return count;
   }

   public byte[] TransformFinalBlock(byte[] inBuf, int inPos, int count) {
    byte[] result = new byte[count];
    TransformBlock(inBuf, inPos, count, result, 0);
    return result;
   }

   public void Dispose() {
    ecb.Dispose();
   }
  }

 }  // end of class
}  // end of namespace
