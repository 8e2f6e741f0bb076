using System;
using System.IO;
using System.Security.Cryptography;

using BridaVia;
using BridaVia.Algorithms;


namespace BridaVia2
{
 /// <summary>
 /// DES, triple DES or RC2 content encryption, always in CBC. The transform is built lazily in the
 /// direction of the first call.
 /// </summary>
 internal class ContentEncryptionDes2Rc2 : ContentEncryptionAlg
 {

  private int keySize;
  private int mode;
  private int padding;
  private int rcX;    // 2==RC2, otherwise DES
  private byte[] key;
  private int direction;
  private SymmetricAlgorithm des;

  private ICryptoTransform cpt;
  private byte[] sync = new byte[8];

#region "public"

// ---------------------------------------------------------------------------
 public ContentEncryptionDes2Rc2(int rcX, int keySize, int mode, int padding, byte[] param, byte[] keyOctets) {
  //
  // constructor
  //	'rcX'	is algorithm family    'rcX'=2   RC2, otherwise DES, 3 DES
  //	'keysize'	is key size  'keysize'=8 - single des, 16 or 24 for 2des, 3DES
  // 	'mode'	is chaining mode
  //     'padding'	                      0  no padding	at the end of the message
  //                                     7  PKCS7 at the end of the message
  //	'param'		encoded paramaters ( mostly IV		) may be NULL
  //	'keyOctets'	is secret key
  //
  this.keySize = keySize;
  this.mode = mode;
  this.rcX = rcX;
  direction = 0;            
  this.padding = padding;
  // Only the local parameter is changed, not the field; the field keeps the caller's mode for
  // getOid.
  if (padding == 7) mode += 70;          // PKCS7
  // IV layout: 0x04, 0x08, then 8 IV octets. Without it the IV stays all zero.
  if ((param != null) && (param[0] ==0x04)) {   // IV is present
   Array.Copy(param, 2, sync, 0, 8);
  }
  key = new byte[keySize];
  Array.Copy(keyOctets, key, keySize);
  if (rcX == 2) {               // RC2
   // A 5-octet key selects 40-bit RC2; every other length is set up as 128-bit RC2.
   if (keySize == 5) {           // RC2/40bit
    des =  RC2.Create();
    des.KeySize = 40;
   } else {                      // other RC2
    des =  RC2.Create();
    des.KeySize = 128;
   }
  } else {                     // DES or 3_DES
   if (keySize == 8) {          // DES
    des = DES.Create();
   } else {                     // 3 DES
    des =  TripleDES.Create();
    // keySize is in octets: 16 gives two-key and 24 gives three-key triple DES (128 or 192 bits).
    des.KeySize = keySize * 8 ;
   }
  }
  // CBC is set whatever mode was passed.
  des.Mode = CipherMode.CBC;     
  if (padding == 7 ) des.Padding = PaddingMode.PKCS7;
  else des.Padding = PaddingMode.None;
 } // end of constructor


~ContentEncryptionDes2Rc2( ) {
 if (key != null) Array.Clear(key, 0, key.Length);
}


// --------------------------------------------------------------------------------------
 public override string getOid( ) {
//
//	returns  OID   -  string representing the OID of the Encryption algorithm
//
  if ((mode % 10) != 2) return null;  // OFB, CFB are psecific
  if (rcX == 2) return  "1.2.840.113549.3.2" ;  // RC2
  if (keySize == 8) return "1.3.14.3.2.7";             // DES
  if (keySize > 8) return "1.2.840.113549.3.7";         // 3DES
  return null;
 }



// ------------------------------------------------------------------
 public override byte[] getParams( ) {
//
//	returns PARAM  -  byte array representing the encoded paramaters of an object of this class
//  
  byte[] param = new byte[10];
  param[0] = 0x04;  // octetstring
  param[1] = 8;
  sync.CopyTo(param, 2);
  return param;
} // end of getParam


// ------------------------------------------------------------------
 public override byte[] getKeyOctets( ) {
//
//	returns KeyOctets  -  byte array representing the secret key of an object of this class
//  
  return key;
} // end of getKeyOctets


// ------------------------------------------------------------------
 public override int getKeySize( ) {
//
//	returns keySize  -  size in octets of the secret key of an object of this class
//  
  return keySize;
}   // end of getKeySize


 private void initKey(int algDirection) {

  direction = algDirection;
  if (direction == 1) cpt = des.CreateEncryptor(key, sync );   // 1 - encrypt
  else cpt = des.CreateDecryptor(key, sync);                   // 2 - decrypt

 }  // end of initKey


// ----------------------------------------------------------------------
 public override void encrypt(byte[] data, int dataPos, int dataSize, out int outSize) {
//
//	encrypt  -  byte array .data is encrypted beginning at .dataPos  using .dataSize octets.
//		Then output actual   is assigned to .outSize".
//		".hardcore" in-place encryption.
//
   if (direction == 0) initKey(1);

   // In-place encryption goes through a 64-octet buffer because TransformBlock writes to a
   // separate array. The buffer is cleared afterwards.
   byte [] work = new byte[64];  // encrypt in portions of up to 64 octets
   outSize= 0;
   int outPos = dataPos;
   while (dataSize > 0 ) {
    int portion = 64;
    if (portion > dataSize) portion= dataSize;
    int len = cpt.TransformBlock(data, dataPos, portion, work, 0);
    Array.Copy(work, 0, data, outPos, len);
    outPos += len;
    outSize += len;
    dataPos += portion;
    dataSize -= portion;
   }
   Array.Clear(work,0,64);

  }  // end of encrypt


// ----------------------------------------------------------------------
 public override void encryptFinal(byte[] data, int dataPos, int dataSize, out int outSize) {
   // arguments are the same as  encrypt

   if (direction == 0) initKey(1);

   outSize = 0;

   // Input above 32 octets is split so at most 31 octets reach TransformFinalBlock. With PKCS7 the
   // result can grow by up to one 8-octet block past dataSize.
   if (dataSize > 32) {
    int tailLength = dataSize % 32;
    outSize = cpt.TransformBlock(data, dataPos, dataSize - tailLength, data, dataPos);
    dataPos += dataSize - tailLength;
    dataSize = tailLength;
   }

   byte[] lastBlock = cpt.TransformFinalBlock(data, dataPos, dataSize);
   outSize += lastBlock.Length;
   Array.Copy(lastBlock, 0, data, dataPos, lastBlock.Length);

  } // end of encryptFinal


// ----------------------------------------------------------------------
 public override void decrypt(byte[] data, int dataPos, int dataSize, out int outSize) {
//
//	decrypt  -  byte array .data is decrypted beginning at .dataPos  using .dataSize octets.
//		Then output actual   is assigned to .outSize.
//		"hardcore" in-place decryption.
//
   if (direction == 0) initKey(2);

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
    // This sets outSize to the octets already decrypted; the final block's length is added to it
    // below.
    decrypt(data, dataPos, dataSize - tailLength, out outSize);
    dataPos += dataSize - tailLength;
    outPos += outSize;
    dataSize = tailLength;
   }

   byte[] lastBlock = cpt.TransformFinalBlock(data, dataPos, dataSize);
   outSize += lastBlock.Length;
   // With PKCS7 the final block is returned with the padding removed, so outSize can be smaller
   // than the input length.
   Array.Copy(lastBlock, 0, data, outPos, lastBlock.Length);
   Array.Clear(lastBlock,0,lastBlock.Length);

  }  // end of decryptFinal


// ----------------------------------------------------------------------
 public override int encrypt(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos) {
//
//	encrypt  -  byte array .indata is encrypted beginning at .indataPos  using .indataSize octets.
//		output is stored in .outdata beginning at  .outdataPos
//		.DataSize must be a multiple of BlockSize  ( =8 octets )
//		The method returns outSize
//
   if (direction == 0) initKey(1);
   // indataSize must be a multiple of 8 octets.
   return	cpt.TransformBlock(indata, indataPos, indataSize, outdata, outdataPos);
  }

// ------------------------------------------------------------------------
 public override int encryptFinal(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos) {
   // arguments are the same as  encrypt

   if (direction == 0) initKey(1);

   int outSize = 0;
   if (indataSize > 32) {
    int tailLength = indataSize % 32;
    outSize = cpt.TransformBlock(indata, indataPos, indataSize - tailLength, outdata, outdataPos);
    indataPos += indataSize - tailLength;
    indataSize = tailLength;
   }
   byte[] lastBlock = cpt.TransformFinalBlock(indata, indataPos, indataSize);
   Array.Copy(lastBlock, 0, outdata, outdataPos + outSize, lastBlock.Length);
   outSize += lastBlock.Length;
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

   byte[] lastBlock = cpt.TransformFinalBlock(indata, indataPos, indataSize);
   Array.Copy(lastBlock, 0, outdata, outdataPos + outSize, lastBlock.Length);
   Array.Clear(lastBlock,0,lastBlock.Length);
   outSize += lastBlock.Length;
   return outSize;
  }

#endregion

 }  // end of class

}  // end of namespace
