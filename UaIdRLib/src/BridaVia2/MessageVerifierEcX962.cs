/*
 * Verifies elliptic-curve signatures against a public key taken from a certificate. The
 * constructor loads the curve and point Q into the curve object through initializeEcX962ByCert and
 * records success in a flag. update feeds message bytes to the digest algorithm, and verify takes
 * the digest, reads r and s from the DER signature and passes all of them to the curve object's
 * check. If the certificate fails to load, every verify returns false.
 */
using System;

using BridaVia;
using BridaVia.Algorithms;

using ArCryptolib;


namespace BridaVia2
{
 internal class MessageVerifierEcX962 : MessageVerifierAlg
 {

  private MessageDigestAlg digestAlg;
  private DalriVel.EccX962 ecc;
  private EcPoint keyQ;
  private bool initialized;

// -------------------------------------------------------------------------------
  public MessageVerifierEcX962(string sigOid, byte[] sigParams, Certificate cert, MessageDigestAlg digestAlg) {

   this.digestAlg = digestAlg;
   initialized = false;
   ecc = new DalriVel.EccX962( );

   // On failure the constructor returns early and leaves initialized false, so verify rejects
   // every signature and never uses a partly set curve.
   if (!initializeEcX962ByCert(cert, ecc, out keyQ)) return;

   initialized = true;
  }


// -------------------------------------------------------------------------------
 private static EcPoint decodeEcPoint(byte[] encodedQ) {
  // Only the uncompressed form is accepted: a 0x04 lead octet followed by X and Y of equal length,
  // so the total length must be odd. For example, 65 octets give a 32-octet X and a 32-octet Y.
  // Any other input returns null.
  if ( ((encodedQ.Length & 1)==0)  ||  ( encodedQ[0] != 0x04) ) return null;
  byte[] workX = new byte[(encodedQ.Length -1)/2];
  byte[] workY = new byte[(encodedQ.Length -1)/2];
  Array.Copy(encodedQ, 1, workX, 0, workX.Length);
  Array.Copy(encodedQ, 1 + workX.Length, workY, 0, workY.Length);
  return new EcPoint(workX, workY);
 }


// -------------------------------------------------------------------------------
 internal static bool initializeEcX962ByCert(Certificate cert, DalriVel.EccX962 ecc, out EcPoint keyQ) {

  keyQ = null;
  string oid = cert.getPublicKeyAlgOid();
  if (!oid.Equals("1.2.840.10045.2.1")) return false;
  byte[] workBuf;
  byte[] publicKeyInfo = cert.getPublicKeyInfo();
  if (Ddec.DerGetElementBuf(publicKeyInfo, "SSdx", out workBuf) != Ddec.DERRET_OK) return false;
  // A leading tag 6 is an OBJECT IDENTIFIER naming a standard curve. Any other tag is read as
  // explicit parameters: prime, coefficients a and b, order and base point.
  if (workBuf[0] == 6) {    // name of the curve
   if (!ecc.SetStdParamsByEncodedOid(workBuf, 0)) return false;
  } else {  // explicit param
   byte[] elemBuf;
   if (Ddec.DerGetElementBuf(workBuf, "SiSdI", out elemBuf) != Ddec.DERRET_OK) return false;
   BigInt p = new BigInt(elemBuf);
   if (!ecc.SetBaseField(p)) return false;
   if (Ddec.DerGetElementBuf(workBuf, "SisSQ", out elemBuf) != Ddec.DERRET_OK) return false;
   BigInt a = new BigInt(elemBuf);
   if (Ddec.DerGetElementBuf(workBuf, "SisSqQ", out elemBuf) != Ddec.DERRET_OK) return false;
   BigInt b = new BigInt(elemBuf);
   if (Ddec.DerGetElementBuf(workBuf, "SissqI", out elemBuf) != Ddec.DERRET_OK) return false;
   BigInt n = new BigInt(elemBuf);
   if (!ecc.SetCurve(a, b, n)) return false;
   if (Ddec.DerGetElementBuf(workBuf, "SissQ", out elemBuf) != Ddec.DERRET_OK) return false;
   EcPoint basePoint = decodeEcPoint(elemBuf);
   if (!ecc.SetBasePoint(basePoint)) return false;
  }
  if (Ddec.DerGetElementBuf(publicKeyInfo, "SsG", out workBuf) != Ddec.DERRET_OK) return false;
  keyQ = decodeEcPoint(workBuf);
  // keyQ is null when the key bit string is not an uncompressed point, and that is reported as
  // failure.
  return keyQ != null;
 }


  public override void update(byte[] data) {
   digestAlg.update(data);
  }


// --------------------------------------------------------------------------
  public override void update(byte[] data, int ofs, int len) {
   digestAlg.update(data, ofs, len);
  }


// --------------------------------------------------------------------------
  public override bool verify( byte[] signature ) {

  if (!initialized) return false;
  byte[] digest = digestAlg.getDigest();

  byte[] workBuf;

// signature ::= SEQ [ r, s ]

  if (signature.Length < 6) return false;
  // The signature must be a DER SEQUENCE of two INTEGERs, r then s. If either element is missing,
  // the signature is rejected.
  if (Ddec.DerGetElementBuf(signature,"SI", out workBuf) != Ddec.DERRET_OK) return false;
  BigInt r = new BigInt(workBuf);
  if (Ddec.DerGetElementBuf(signature,"SiI", out workBuf) != Ddec.DERRET_OK) return false;
  BigInt s = new BigInt(workBuf);

  return ecc.Check(keyQ, digest, r, s);
 }


}  // end of class
}  // end of namespace
