using System;
using BridaVia.Algorithms;

using BridaVia;
using BridaVia2;


namespace UaIdRLib {
 /// <summary>
 /// Chip authentication by signature: a random nonce is sent to the card, and the card's signature
 /// over it is checked with the public key read from data group 15.
 /// </summary>
 internal class AuthEngine  {

  private byte[] nonce;
  private byte[] pk;

  private static CryptoAlgorithmFactory algs = new InternationalAlgFactory2();

// -----------------------------------------------------------------------
// returns true if the document supports CA check
  public bool isAuthSupported(DataGroups idDatas) {
   BridaVia.Ddec.DerSearchRec ptr;
   byte[] secInfos = idDatas.getData(0x1D);
   // Searches the security infos in data group 0x1D; support is shown by an entry whose first
   // integer is 0x0F.
   BridaVia.Ddec.DerFindElementInit(secInfos, "E23SdESiuSdEQSisS", out ptr);
   while (BridaVia.Ddec.DerFindNextElement(ref ptr) == BridaVia.Ddec.DERRET_OK) {
    int idTyp;
    BridaVia.Ddec.DerGetElementInt(ptr.der, "SI", out idTyp);
    if (idTyp == 0x0F) return true;
   }
   return false;
  }  // end of isAuthsupported


// -------------------------------------------------------------------
// returns an 64bit octet stirng of random data
//  if all checks are passed this data word must be passed to "Check"
  public byte[] getNonce(DataGroups idDatas) {

   // check needs both pk and nonce from this call. Without it, pk is null and check returns false.
   pk = idDatas.getData(15);
   nonce = new byte[8];
   algs.generateRandom(nonce);
   return nonce;
  }   // end of getNonce


// -------------------------------------------------------------------
// check the signature
//  check auth signature
  public bool check(byte[] rawSignature) {
   if (pk == null) return false;
   if (rawSignature.Length < 2) return false;
   // The raw signature must split into two equal halves, r and s, for ECDSA.
   if ((rawSignature.Length & 1) != 0) return false;

   byte[] workBuf;
   BridaVia.Ddec.DerGetElementBuf(pk, "E15s", out workBuf);
   if (workBuf == null) return false;

   // A minimal certificate is wrapped around the public key so the certificate-based verifier
   // factory can be reused. All fields except the key are empty placeholders.
   DerEncoder der = new DerEncoder();
  der.SeqBegin();
  der.SeqBegin();
  der.addInteger(1);
  der.addSpecific(0x30, null, 0);
  der.addSpecific(0x30, null, 0);
  der.addSpecific(0x30, null, 0);
  der.addSpecific(0x30, null, 0);
  der.addObject(workBuf);
  der.SeqEnd();
  der.addSpecific(0x30, null, 0);
  der.addBitstring(null, 0, 0);
  der.SeqEnd();

  Certificate cert = new Certificate(der.getEncoded());
 
  string sigOid = null;
  byte[] signature = null;

  string keyAlgOid = cert.getPublicKeyAlgOid();
  if ( keyAlgOid == "1.2.840.10045.2.1") {  // ECC
   sigOid = "1.2.840.10045.4.1";
   DerEncoder der2 = new DerEncoder();
   der2.SeqBegin();
   // The raw r||s form is re-encoded as DER SEQUENCE { INTEGER r, INTEGER s }, which is what the
   // EC verifier parses.
   workBuf = new byte[rawSignature.Length / 2];
   Array.Copy(rawSignature, 0, workBuf, 0, workBuf.Length);
   der2.addBigintMSB(workBuf);
   Array.Copy(rawSignature, rawSignature.Length / 2, workBuf, 0, workBuf.Length);
   der2.addBigintMSB(workBuf);
   der2.SeqEnd();
   signature = der2.getEncoded();
  }
  if ( keyAlgOid == "1.2.840.113549.1.1.1") {  // RSA
   sigOid = "1.2.840.113549.1.1.5";
   signature = rawSignature;
  }
  
  // If the key is neither EC nor RSA, sigOid stays null, and the result depends on how the
  // factory handles a null OID.
  MessageVerifierAlg verifier = algs.getVerifierAlg(null, null, sigOid, null, cert);
     if (verifier == null) return false;
     verifier.update(nonce);
     return verifier.verify(signature);
}   // end of check

 }  // end of class
}  // end of namespace
