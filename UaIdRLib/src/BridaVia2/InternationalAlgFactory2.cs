using System;
using BridaVia;
using BridaVia.Algorithms;

namespace BridaVia2
{
 internal class InternationalAlgFactory2 : InternationalAlgFactory {


// -----------------------------------------------------------------------------
// return a MacingAlg object  (key octets are encoded in the object)
//  if OID string does not specify a supported macing algorithm the request is
//  passed to the base factory
// 
  public override MessageDigestAlg getMacingAlg(string oid, byte[] param, byte[] keyOctets) {

   int keyLen = 0;
   // AES OIDs ending in .2/.22/.42 (CBC) and PACE OIDs ending in .2/.3/.4 select AES-CMAC with
   // 128, 192 or 256-bit keys.
   if (oid.StartsWith("2.16.840.1.101.3.4.1.")) {
    if (oid.EndsWith(".2")) keyLen = 128;
    if (oid.EndsWith(".22")) keyLen = 192;
    if (oid.EndsWith(".42")) keyLen = 256;
   }
   if (oid.StartsWith("0.4.0.127.0.7.2.2.4.")) {
    if (oid.EndsWith(".2")) keyLen = 128;
    if (oid.EndsWith(".3")) keyLen = 192;
    if (oid.EndsWith(".4")) keyLen = 256;
   }   

   if (keyLen != 0) {
    return new MacingAesCMAC(keyLen, 8, param, keyOctets);
   }   

   // The PACE .1 forms use a triple DES MAC with a 16-octet key. The suffix picks the padding:
   // none, ISO 9797-1 method 1, or PKCS.
   if (oid.StartsWith("0.4.0.127.0.7.2.2.4.")) {  // PACE
    if (oid.EndsWith(".1")) return new MacingDes3SMAC(16, 8, 0, param, keyOctets);      // no padding
    if (oid.EndsWith(".1/p1")) return new MacingDes3SMAC(16, 8, 1, param, keyOctets);   // ISO 9797-1 padding
    if (oid.EndsWith(".1/p7")) return new MacingDes3SMAC(16, 8, 7, param, keyOctets);   // PKCS padding
   }

   return base.getMacingAlg( oid,  param,  keyOctets);
  }  // end of getMacingAlg


// -----------------------------------------------------------------------------
// return a ContentEncryptionAlg  object  (key octets are encoded in the object)
//  if oid string does not specify a supported ContentEncryptionAlg the request is
//  passed to the base factory
//
  public override ContentEncryptionAlg getEncryptionAlg(string oid, byte[] param, byte[] keyOctets) {

   if (oid.StartsWith("0.4.0.127.0.7.2.2.4.")) {    // PACE
    // keyLen holds key bits in its high part and the chaining mode in its low 4 bits. For example,
    // 194 & 496 = 192 and 194 & 15 = 2.
    int keyLen = 0;  // key length in bits + chaining mode (2 = CBC)
    if (oid.EndsWith(".2")) keyLen = 128 + 2;
    if (oid.EndsWith(".3")) keyLen = 192 + 2;
    if (oid.EndsWith(".4")) keyLen = 256 + 2;
    if (keyLen > 0) {
     // A new random IV is made when neither key nor parameters are given, or when the GENERATE
     // marker object is passed. The first two octets are then overwritten with the octet string
     // header 0x04 0x10.
     if ((keyOctets == null && param == null) || param == CryptoAlgorithmFactory.GENERATE) {  // generate parameter
      param = new byte[18];
      generateRandom(param);
      param[0] = 0x04;
      param[1] = 16;
     }
     byte[] workOctets = null;
     if (keyOctets == null) {  // generate key
      workOctets = new byte[(keyLen & 496) / 8];
      generateRandom(workOctets);
      keyOctets = workOctets;
     }
     ContentEncryptionAlg result = new ContentEncryptionAes2(keyLen & 496, keyLen & 15, 0, param, keyOctets);   // no padding
     // The AES object holds its own copy of the key, so the generated key buffer can be wiped
     // here.
     if (workOctets != null) Array.Clear(workOctets,0,workOctets.Length);
     return result;
    }
   }

   if (oid.StartsWith("0.4.0.127.0.7.2.2.4.")) {   // PACE
    if (oid.EndsWith(".1")) {
     if ((keyOctets == null && param == null) || param == CryptoAlgorithmFactory.GENERATE) {  // generate parameter
      param = new byte[10];
      generateRandom(param);
      param[0] = 0x04;
      param[1] = 8;
     }
     byte[] workOctets = null;
     if (keyOctets == null) {  // generate key
      workOctets = new byte[16];      // 2 DES
      generateRandom(workOctets);
      keyOctets = workOctets;
     }
     // Unlike the AES branch, the generated key buffer is not cleared after the object is built.
     return new ContentEncryptionDes2Rc2(0, 16, 2, 0, param, keyOctets);   // DES family, CBC, no padding
    }
   }

   return base.getEncryptionAlg( oid,  param,  keyOctets);
  }   // end of getEncryptionAlg()


// ---------------------------------------------------------------------------
  public override MessageVerifierAlg getVerifierAlg(string digestOid, byte[] digestParams, string sgOid, byte[] sgParams, Certificate cert) {

   // ecdsa-with-SHA1 (and the bare ECDSA arc), then SHA-224, SHA-256, SHA-384 and SHA-512, each
   // paired with the matching digest OID.
   if ((sgOid.Equals("1.2.840.10045.1")) || (sgOid.Equals("1.2.840.10045.4.1"))) {  
    MessageDigestAlg digestAlg = getDigestAlg("1.3.14.3.2.26", null, cert);        
    if (digestAlg == null)  return null;
    return new MessageVerifierEcX962(sgOid, sgParams, cert, digestAlg);           
   }   

   if (sgOid.Equals("1.2.840.10045.4.3.1")) {  
    MessageDigestAlg digestAlg = getDigestAlg("2.16.840.1.101.3.4.2.4", null, cert);        
    if (digestAlg == null)  return null;
    return new MessageVerifierEcX962(sgOid, sgParams, cert, digestAlg);           
   }   

   if (sgOid.Equals("1.2.840.10045.4.3.2")) {  
    MessageDigestAlg digestAlg = getDigestAlg("2.16.840.1.101.3.4.2.1", null, cert);        
    if (digestAlg == null)  return null;
    return new MessageVerifierEcX962(sgOid, sgParams, cert, digestAlg);           
   }   

   if (sgOid.Equals("1.2.840.10045.4.3.3")) {  
    MessageDigestAlg digestAlg = getDigestAlg("2.16.840.1.101.3.4.2.2", null, cert);        
    if (digestAlg == null)  return null;
    return new MessageVerifierEcX962(sgOid, sgParams, cert, digestAlg);           
   }   

   if (sgOid.Equals("1.2.840.10045.4.3.4")) {  
    MessageDigestAlg digestAlg = getDigestAlg("2.16.840.1.101.3.4.2.3", null, cert);        
    if (digestAlg == null)  return null;
    return new MessageVerifierEcX962(sgOid, sgParams, cert, digestAlg);           
   }   

   return base.getVerifierAlg(digestOid, digestParams, sgOid, sgParams, cert);
  }  // end of getVerifierAlg

 }  // end of class
}  // end of namespace
