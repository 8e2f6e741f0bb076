/*
 * Runs a password-based elliptic-curve key agreement with a card and derives secure-messaging keys
 * from it. The constructor picks the mechanism, key length and curve from the card access data.
 * setMechanism derives the password key, returns the set-up command data and restarts the step
 * counter; each nextPhase call then takes the card's reply and returns the next request. Across
 * steps 0, 2, 4 and 6 the code shares the curve object (whose base point is replaced in step 2),
 * the ephemeral key pair, the decrypted nonce and the derived keys.
 */
using System;

using BridaVia;
using ArCryptolib;
using BridaVia.Algorithms;
using DalriVel;
using BridaVia2;
using static BridaVia.Ddec;

namespace UaIdRLib
{
  class PaceEngine
  {
    // Solo password-based modes are supported
    public const int MODE_MRZ = 1;
    public const int MODE_CAN = 2;
    public const int MODE_PIN1 = 131;

    /// <summary>
    /// One factory shared by every instance; it supplies the digest, cipher and MAC objects looked
    /// up by OID.
    /// </summary>
    private static CryptoAlgorithmFactory algs = new InternationalAlgFactory2();

    int keyLength;
    int ecdhDomainId;
    /// <summary>
    /// Raw OID content bytes, copied into the set-up data and the token base; mechOid holds the
    /// same OID in dotted form for algorithm lookup.
    /// </summary>
    byte[] mechOidVal;
    string mechOid;
    string kdfDigestOid;
    EccX962 ecc;
    /// <summary>
    /// Our ephemeral pair: first the mapping pair, then replaced in phase2 by a pair on the mapped
    /// base point.
    /// </summary>
    BigInt pcdEfD;
    EcPoint pcdEfQ;
    /// <summary>
    /// Advances by two per nextPhase call: 0, 2, 4, 6, then 8.
    /// </summary>
    int phase;
    byte[] passwordKey;
    /// <summary>
    /// Decrypted in place in phase0, then used as the scalar for the new base point in phase2.
    /// </summary>
    byte[] cardNonce;
    byte[] secmKeyEnc;
    byte[] secmKeyMac;



    public PaceEngine(byte[] EFCardAccess)
    {
      ecdhDomainId = -1;
      keyLength = 0;
      DerSearchRec rec;
      DerFindElementInit(EFCardAccess, "U", out rec);
      // Uses the first element whose OID has the prefix; the last arcs pick the key length, e.g.
      // an OID ending in 2.2 gives 128.
      while (DerFindNextElement(ref rec) == DERRET_OK)
      {
        string oid;
        DerGetElementOid(rec.der, "SD", out oid);
        if (oid.StartsWith("0.4.0.127.0.7.2.2.4.2."))
        {
          if (oid.EndsWith("2.1")) { keyLength = 112; }
          if (oid.EndsWith("2.2")) { keyLength = 128; }
          if (oid.EndsWith("2.3")) { keyLength = 192; }
          if (oid.EndsWith("2.4")) { keyLength = 256; }
          DerGetElementInt(rec.der, "SdiI", out ecdhDomainId);
          DerGetElementBuf(rec.der, "SD", out mechOidVal);
          DerGetElementOid(rec.der, "SD", out mechOid);
          break;
        }
      }
      // With no matching element the domain id stays -1, so construction fails.
      if (ecdhDomainId < 0) { throw new ArgumentException(); }

      kdfDigestOid = "1.3.14.3.2.26"; // id-sha1
      if (keyLength >= 192) { kdfDigestOid = "2.16.840.1.101.3.4.2.1"; } // id-sha256
      ecc = new EccX962(new Prng4145A());
      // The domain id selects standard curve parameters; the base point set here is replaced
      // during the exchange.
      ecc.SetStdParams(ecdhDomainId);
    }



    private void calcPasswordKey(int mode, string password)
    {
      MessageDigestAlg alg;
      byte[] t = null;
      // CAN and PIN are raw ASCII bytes, while MRZ text is hashed with SHA-1 first; any other mode
      // leaves t null, so the resize below throws.
      if (mode == MODE_CAN) { t = System.Text.Encoding.ASCII.GetBytes(password); } // CAN
      if (mode == MODE_PIN1) { t = System.Text.Encoding.ASCII.GetBytes(password); } // PIN
      if (mode == MODE_MRZ)
      { // MRZ
        alg = algs.getDigestAlg("1.3.14.3.2.26", null, null); // id_sha1
        alg.update(System.Text.Encoding.ASCII.GetBytes(password));
        t = alg.getDigest();
      }
      // Appends a four-byte big-endian counter of 3 before hashing.
      Array.Resize(ref t, t.Length + 4);
      t[t.Length - 1] = 3;
      alg = algs.getDigestAlg(kdfDigestOid, null, null);
      alg.update(t);
      passwordKey = alg.getDigest();
      // Cuts the digest to key size: 128 keeps 16 of SHA-1's 20 bytes, 192 keeps 24 of SHA-256's
      // 32, and 112 divides by 7 to give 16.
      if (keyLength == 112) { Array.Resize(ref passwordKey, keyLength / 7); }
      else { Array.Resize(ref passwordKey, keyLength / 8); }
    }



    /// <summary>
    /// Below 128 bytes the length is one byte, otherwise 0x81 then one length byte; a 65-byte point
    /// gives tag, 0x41, data: 67 bytes.
    /// </summary>
    private byte[] tlvIncase(UInt32 tag, byte[] data)
    {
      int lenval = data.Length;
      byte[] encoded;
      if (lenval < 128)
      {
        encoded = new byte[lenval + 2];
        Array.Copy(data, 0, encoded, 2, lenval);
        encoded[0] = (byte)tag;
        encoded[1] = (byte)lenval;
      }
      else
      { // works up to 255
        encoded = new byte[lenval + 3];
        Array.Copy(data, 0, encoded, 3, lenval);
        encoded[0] = (byte)tag;
        encoded[1] = 0x81;
        encoded[2] = (byte)lenval;
      }
      return encoded;
    }



    /// <summary>
    /// Uncompressed form: 0x04, then x, then y.
    /// </summary>
    private byte[] encodePk(EcPoint P)
    {
      byte[] x = ecc.toByteArray(P.x);
      byte[] y = ecc.toByteArray(P.y);
      byte[] q = new byte[1 + x.Length + y.Length];
      q[0] = 0x04; // Uncompressed point
      Array.Copy(x, 0, q, 1, x.Length);
      Array.Copy(y, 0, q, 1 + x.Length, y.Length);
      return q;
    }



    private EcPoint decodePk(byte[] encodedQ)
    {
      // Needs an odd length starting with 0x04 and splits the rest evenly, so 65 bytes give two
      // 32-byte coordinates; curve membership is checked by the callers.
      if ((encodedQ.Length & 1) == 0 || encodedQ[0] != 0x04)
      { throw new ArgumentException(); }
      byte[] x = new byte[(encodedQ.Length - 1) / 2];
      byte[] y = new byte[(encodedQ.Length - 1) / 2];
      Array.Copy(encodedQ, 1, x, 0, x.Length);
      Array.Copy(encodedQ, 1 + x.Length, y, 0, y.Length);
      return new EcPoint(x, y);
    }



    /// <summary>
    /// Builds the data the tokens are MACed over: the OID and a public key inside a 0x49 object,
    /// with 0x7F placed in front.
    /// </summary>
    private byte[] constructAuthBase(byte[] encodedPk)
    {
      DerEncoder encoder = new DerEncoder();
      encoder.SpecificBegin(0x49);
      encoder.addSpecific(0x06, mechOidVal);
      encoder.addSpecific(0x86, encodedPk);
      encoder.SpecificEnd();
      byte[] br = encoder.getEncoded();
      byte[] authToken = new byte[1 + br.Length];
      authToken[0] = 0x7F;
      Array.Copy(br, 0, authToken, 1, br.Length);
      return authToken;
    }



    /// <summary>
    /// Must precede nextPhase, since it sets passwordKey and the counter. It emits the OID under
    /// 0x80, the mode under 0x83 and the domain id under 0x84, each with a one-byte length; mode
    /// 131 is sent as 0x83.
    /// </summary>
    public byte[] setMechanism(int mode, string password)
    {
      calcPasswordKey(mode, password);

      byte[] setMech = new byte[2 + mechOidVal.Length + 2 + 1 + 2 + 1];
      setMech[0] = 0x80;
      setMech[1] = (byte)mechOidVal.Length;
      Array.Copy(mechOidVal, 0, setMech, 2, mechOidVal.Length);
      int x = 2 + mechOidVal.Length;
      setMech[x++] = 0x83;
      setMech[x++] = 0x01;
      setMech[x++] = (byte)mode;
      setMech[x++] = 0x84;
      setMech[x++] = 0x01;
      setMech[x++] = (byte)ecdhDomainId;
      phase = 0; 
      return setMech;
    }



    /// <summary>
    /// Becomes true after the third nextPhase call, by which point both keys exist.
    /// </summary>
    public bool isLastPhase()
    {
      return phase >= 6;
    }



    /// <summary>
    /// Any counter outside 0, 2, 4 and 6 returns the input unchanged, though the counter still
    /// advances.
    /// </summary>
    public byte[] nextPhase(byte[] authData)
    {
      switch (phase)
      {
        case 0: authData = phase0(authData); break;
        case 2: authData = phase2(authData); break;
        case 4: authData = phase4(authData); break;
        case 6: authData = phase6(authData); break;
      }
      phase += 2;
      return authData;
    }



    public ContentEncryptionAlg getSecmCryptAlg()
    {
      // Both getters require the counter to reach 6, and they use the same OID for the cipher and
      // the MAC.
      if (!isLastPhase()) { throw new InvalidOperationException(); }
      return algs.getEncryptionAlg(mechOid, null, secmKeyEnc);
    }



    public MessageDigestAlg getSecmMacAlg()
    {
      if (!isLastPhase()) { throw new InvalidOperationException(); }
      return algs.getMacingAlg(mechOid, null, secmKeyMac);
    }



    private byte[] phase0(byte[] tNonce)
    {
      int err;
      err = DerGetElementBuf(tNonce, "Y0", out cardNonce);
      // The nonce must hold at least 16 bytes; it is then decrypted in place with the password
      // key.
      if (err != DERRET_OK || cardNonce.Length < 16) { throw new ArgumentException(); }

      ContentEncryptionAlg encAlg = algs.getEncryptionAlg(mechOid, null, passwordKey);
      encAlg.decryptFinal(cardNonce, 0, cardNonce.Length, cardNonce, 0);

      // generate DH mapping keys
      pcdEfD = ecc.GeneratePrivateKey();
      pcdEfQ = ecc.CalcPublicKey(pcdEfD);

      return tlvIncase(0x81, encodePk(pcdEfQ));
    }



    private byte[] phase2(byte[] tIccQ)
    {
      byte[] encodedIccQ;
      int err = DerGetElementBuf(tIccQ, "Y2", out encodedIccQ);
      if (err != DERRET_OK) { throw new ArgumentException(); }
      EcPoint iccQ = decodePk(encodedIccQ);
      // The card's mapping key must pass full validation before it is multiplied by our key.
      if (!ecc.VerifyPublicKey(iccQ)) { throw new ArgumentException(); }

      // The new base point is the nonce times the old generator plus the shared point. R2 is
      // computed before SetBasePoint because CalcPublicKey uses the current base point.
      EcPoint R1 = ecc.ScalarMul(pcdEfD, iccQ);
      EcPoint R2 = ecc.CalcPublicKey(new BigInt(cardNonce));
      ecc.AfSum(R2, R1);
      ecc.SetBasePoint(R2);

      // This pair lies on the mapped base point.
      pcdEfD = ecc.GeneratePrivateKey();
      pcdEfQ = ecc.CalcPublicKey(pcdEfD);

      return tlvIncase(0x83, encodePk(pcdEfQ));
    }



    private byte[] phase4(byte[] tIccQ2)
    {
      byte[] encodedIccQ2;
      int err = DerGetElementBuf(tIccQ2, "Y4", out encodedIccQ2);
      if (err != DERRET_OK) { throw new ArgumentException(); }
      EcPoint iccQ2 = decodePk(encodedIccQ2);
      if (!ecc.VerifyPublicKeyPartial(iccQ2)) { throw new ArgumentException(); }
      // A card key equal to ours is also rejected.
      if (pcdEfQ.Equals(iccQ2)) { throw new ArgumentException(); }

      // Create secm keys
      EcPoint K = ecc.ScalarMul(pcdEfD, iccQ2);
      // Only the x-coordinate feeds the KDF, with counter 1 for the encryption key and 2 for the
      // MAC key; these keys are not truncated.
      byte[] secretK = ecc.toByteArray(K.x);
      byte[] c = new byte[] { 0, 0, 0, 1 };
      MessageDigestAlg digest = algs.getDigestAlg(kdfDigestOid, null, null);
      digest.update(secretK);
      digest.update(c);
      secmKeyEnc = digest.getDigest();
      c[3] = 2;
      digest.update(secretK);
      digest.update(c);
      secmKeyMac = digest.getDigest();

      // Our token MACs the card's public key.
      MessageDigestAlg tokenAlg = algs.getMacingAlg(mechOid, null, secmKeyMac);
      tokenAlg.update(constructAuthBase(encodedIccQ2));
      byte[] token = tokenAlg.getDigest();
      return tlvIncase(0x85, token);
    }



    private byte[] phase6(byte[] tIccToken)
    {
      byte[] iccToken;
      int err = DerGetElementBuf(tIccToken, "Y6", out iccToken);
      if (err != DERRET_OK) { throw new ArgumentException(); }
      // verify card token
      MessageDigestAlg tokenAlg = algs.getMacingAlg(mechOid, null, secmKeyMac);
      // The card's token must MAC our public key; any length or byte mismatch throws.
      tokenAlg.update(constructAuthBase(encodePk(pcdEfQ)));
      byte[] t = tokenAlg.getDigest();
      if (t.Length != iccToken.Length) { throw new ArgumentException(); }
      for (int i = 0; i < t.Length; i++)
      {
        if (t[i] != iccToken[i]) { throw new ArgumentException(); }
      }
      // Nothing follows the final check.
      return null;
    }
  }
}
