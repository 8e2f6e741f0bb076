/*
 * Checks an identity document's data groups with two signature schemes and records which
 * certificates signed them. VerifyContent matches each data group's hash against the security
 * object in data group 29, and ValidateSigned checks that object's CMS signature and chains its
 * signer to trustedIcao. ValidateUaExt verifies records in data groups 32 to 34 with keys found in
 * trustedUa, or fetched online and chained to trustedUaRoots. These methods share signedByList and
 * lastKeyID, and signedByList is cleared only by VerifyContent, so that call starts a run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.Certificates;
using BridaVia.KeyStores;
using BridaVia.Transport;
using static BridaVia.Ddec;

namespace UaIdRLib
{

internal partial class SodEngine
{
	/// <summary>
	/// Static, so every SodEngine instance uses this one factory for digests, verifiers and path
	/// validation.
	/// </summary>
	static CryptoAlgorithmFactory algs = new BridaVia2.InternationalAlgFactory2();

	/// <summary>
	/// Replaces both Ua stores: trustedUa becomes empty and the roots come only from set_debug_USS.
	/// </summary>
	private void ActivateDebug01()
	{
		trustedUa = new CertstoreCms(null);
		trustedUaRoots = new CertstoreCms(null);

		DerSearchRec rec;
		DerFindElementInit(set_debug_USS, "U", out rec);
		while (DerFindNextElement(ref rec) == DERRET_OK)
		{
			byte[] crt = new byte[rec.size];
			rec.der.CopyTo(crt, 0, rec.size);
			trustedUaRoots.addCertificate(crt);
		}
	}

	/// <summary>
	/// A null list keeps the current store; otherwise trustedUa is replaced, not extended.
	/// </summary>
	internal void SetTrusted(byte[][] listUa)
	{
		if (listUa != null)
		{
			CertstoreCms cs = new CertstoreCms(null);
			foreach (byte[] crtBin in listUa)
				cs.addCertificate(crtBin);
			trustedUa = cs;
		}
	}

	/// <summary>
	/// Appends to whatever store trustedUa holds now, so it must not be null.
	/// </summary>
	internal void AddTrusted(byte[][] listUa)
	{

		if (listUa != null)
		{
			foreach (byte[] crtBin in listUa)
				trustedUa.addCertificate(crtBin);
		}
	}

	/// <summary>
	/// Passing false changes nothing, and certificates added earlier stay.
	/// </summary>
	internal void AllowTestCertificates(bool allow)
	{
		if (allow)
		{
		DerSearchRec rec;
		DerFindElementInit(set_test, "U", out rec);
		while (DerFindNextElement(ref rec) == DERRET_OK)
		{
			byte[] crt = new byte[rec.size];
			rec.der.CopyTo(crt, 0, rec.size);

			Certificate c = new Certificate(crt);
			// Certificates whose public key algorithm OID has this prefix go to trustedUa; every
			// other one goes to trustedIcao.
			if (c.getPublicKeyAlgOid().StartsWith("1.2.804."))
					trustedUa.addCertificate(crt);
			else
					trustedIcao.addCertificate(crt);
			}
		}
	}

	public bool VerifyContent(DataGroups idDatas)
	{
		signedByList.Clear();

		string oid;
		byte[] securityObject;

		byte[] sod = idDatas.getData(29);
		DerGetElementOid(sod, "E23SdESiuSD", out oid);
		// Clears signedByList first, so a failed check still leaves the list empty for this run.
		if (oid == null || oid != "2.23.136.1.1.1")
			return false;

		DerGetElementBuf(sod, "E23SdESiuSdEQs", out securityObject);
		if (securityObject == null)
			return false;

		DerGetElementOid(securityObject, "SiSD", out oid);

		MessageDigestAlg digester = algs.getDigestAlg(oid, null, null);
		if (digester == null)
			return false;

		DerSearchRec rec;
		DerFindElementInit(securityObject, "SisS", out rec);
		// Each entry names a data group and its expected hash; a data group that idDatas does not
		// hold is skipped, not failed.
		while (DerFindNextElement(ref rec) == DERRET_OK)
		{
			int fileTag;
			DerGetElementInt(rec.der, "SI", out fileTag);

			byte[] signedHash;
			DerGetElementBuf(rec.der, "SiQ", out signedHash);
			if (signedHash == null)
				return false;

			byte[] datafile = idDatas.getData(fileTag);
			if (datafile != null)
			{

			digester.update(datafile);

			byte[] realHash = digester.getDigest();

			if (!new Pointer(realHash).CompareTo(signedHash))
				return false;
			}
		}

		return true;
	}

	public bool ValidateSigned(DataGroups idDatas)
	{
		byte[] signedEncoded;
		// Reads the CMS blob from data group 29, the same container VerifyContent uses.
		DerGetElementBuf(idDatas.getData(29), "E23s", out signedEncoded);
		if (signedEncoded == null)
			return false;
		CmsSigned cms;
		Certificate crtSigned;
		try
		{
			cms = new CmsSigned(signedEncoded);
			cms.verifyBegin(algs, null);
			if (!cms.verifyAll())
				return false;

			crtSigned = cms.getSigner(0).getCertificate();
		}
		catch (DsException)
		{
			return false;
		}
		int resCode;

		CertificateValidatorCache validatorCache = new CertificateConstructedCache(
			trustedIcao,
			null, null);

		CertificatePathValidator validator = new CertificatePathValidator(algs, validatorCache);

		// Set before path validation, so it names the issuer's key even when validation fails.
		lastKeyID = crtSigned.getAuthorityKeyIdentifier();
		// Validation is at the current time against trustedIcao only.
		if (!validator.validate(crtSigned, DateTime.Now,
			null, out resCode))
			return false;

		signedByList.Add(crtSigned.getEncoded());

		return true;
	}

	int berTag(Pointer p)
	{
		// In high-tag form the first two bytes are combined, e.g. 0x7F 0x61 gives 0x7F61.
		if ((p.Current & 0x1F) == 0x1F)
		return (p.Current << 8) | (p.Get(1) & 0xFF);
	return p.Current & 0xFF;
	}

	int berHeaderSize(Pointer p)
	{
		int i = 1;
		if ((p.Current & 0x1F) == 0x1F)
		i++;
		int acc = p.Get(i) & 0xFF;
		if (acc < 128)
		return i + 1;
		// Long form adds the low three bits of the length-of-length byte, e.g. 0x82 gives i + 1 +
		// 2.
		return i + 1 + (acc & 0x7);
	}

	int berLen(Pointer p)
	{
		int i = 1;
		if ((p.Current & 0x1F) == 0x1F)
			i++;
		int acc = p.Get(i) & 0xFF;
		if (acc < 128)
			return acc;
		if (acc == 129)
			return p.Get(i + 1) & 0xFF;
		if (acc == 130)
			return (p.Get(i + 1) & 0xFF) << 8 | (p.Get(i + 2) & 0xFF);
		if (acc == 131)
			return (p.Get(i + 1) & 0xFF) << 16 | (p.Get(i + 2) & 0xFF) << 8 | (p.Get(i + 3) & 0xFF);
		if (acc == 132)
			return (p.Get(i + 1) & 0xFF) << 24 | (p.Get(i + 2) & 0xFF) << 16 | (p.Get(i + 3) & 0xFF) << 8 | (p.Get(i + 4) & 0xFF);
		// Forms above four length bytes yield 0.
		return 0;
	}

	int berTotalSize(Pointer p)
	{
		return berHeaderSize(p) + berLen(p);
	}

	/// <summary>
	/// X enters the current element's header, x skips the whole element, S skips elements until tag
	/// 0x30 and enters it; a final X returns the content only, any other final letter the whole
	/// element with its header. Example "XxxX": enter the outer element, skip two children, return
	/// the third's content.
	/// </summary>
	byte[] berGetBuf(Pointer p, string tpl)
	{
		for (int i = 0;i < tpl.Length - 1;i++)
		{
			if (tpl[i] == 'X')
				p.Next(berHeaderSize(p));
			if (tpl[i] == 'x')
				p.Next(berTotalSize(p));
			if (tpl[i] == 'S')
			{
				while(berTag(p) != 0x30)
					p.Next(berTotalSize(p));
				p.Next(berHeaderSize(p));
			}
		}
		if (tpl[tpl.Length- 1] == 'X')
		{
			int l = berLen(p);
			p.Next(berHeaderSize(p));
			return p.Copy(l);
		}
		else
		{
			int l = berTotalSize(p);
			return p.Copy(l);
		}
	}


	byte[] loadAndCheckUaExtCertificate(byte[] kid)
	{
		byte[] crtBin = null;

		if (onlineParams == null)
			return null;
		// The cache folder is searched first; the network is used only when it has no match.
		if (!String.IsNullOrEmpty(onlineParams.signerCacheFolder))
		{
			CertstoreDir cache = new CertstoreDir(onlineParams.signerCacheFolder);
			crtBin = cache.findCertificate(CertificateFinder.FCM_KEYID, kid);
		}
		if (crtBin == null && !String.IsNullOrEmpty(onlineParams.caList))
		{
			UriTransport transport = new HttpTransport(onlineParams.proxyAddress, onlineParams.proxyPort,
				onlineParams.proxyUser, onlineParams.proxyPassword);
			string[] srcList = onlineParams.caList.Split(';');
			// Sources are tried in order, an exception on one moves on to the next, and the first
			// hit is written to the cache and ends the loop.
			foreach (string src in srcList)
			{
				if (!String.IsNullOrEmpty(src))
				{
					try
					{
						CertstoreCms chainStore = KeyStoreDAT.getCertificateChainCMP(transport, src, kid, false ) ;

						if (chainStore != null)
						{
							byte[] found = chainStore.findCertificate(CertificateFinder.FCM_KEYID, kid);
							if (found != null)
							{
								Certificate newcrt = new Certificate(found);
								crtBin = newcrt.getEncoded();
								if (!String.IsNullOrEmpty(onlineParams.signerCacheFolder))
								{
									String cacheFile = Path.Combine(onlineParams.signerCacheFolder, CertstoreCms.makeCachingFilename(newcrt)) ;
									File.WriteAllBytes(cacheFile, newcrt.getEncoded());
								}
								break;
							}
						}
					}
					catch
					{
					}
				}
			}
		}

		if (crtBin != null)
		{
			Certificate c = new Certificate(crtBin);
		CertificateValidatorCache validatorCache = new CertificateConstructedCacheNoCRL(trustedUaRoots, null, null) ;

		CertificatePathValidator validator = new CertificatePathValidator(algs, validatorCache);

		CertificateValidationPolicy stdPolicy = new UkraineStdPolicy();
		int resCode;
		// Certificates from the cache and from the network are both checked against
		// trustedUaRoots, at two days after their notBefore rather than now.
		if (!validator.validate(c, "any", c.getNotBefore() + TimeSpan.FromDays(2), stdPolicy, out resCode))
			return null;
		}
		return crtBin;
	}

	bool validateUaRec(byte[] rec)
	{
		byte[] prn = berGetBuf(new Pointer(rec), "Xx");
		byte[] kid = berGetBuf(new Pointer(rec), "XXSX");
		byte[] sig = berGetBuf(new Pointer(rec), "XxxX");

		// Turns ASCII hex digits into nibbles and pairs them: "1A" becomes 1 and 10, then one byte
		// 0x1A.
		for (int i = 0; i < kid.Length; i++)
		{
			kid[i] = (byte)(kid[i] - 0x30);
			if (kid[i] > 9)
				kid[i] -= 7;
		}
		for (int i = 0; i < kid.Length / 2; i++)
			kid[i] = (byte)((kid[i * 2] << 4) + kid[i * 2 + 1]);
		Array.Resize(ref kid, kid.Length / 2);

		// Drops one leading byte, or thirteen when longer than 67 bytes, then zero-pads to 64: a
		// 65-byte value becomes 64 bytes, an 80-byte one 67.
		int skip = 1;
		if (sig.Length > 67)
			skip += 12;
		Array.Copy(sig, skip, sig, 0, sig.Length - skip);
		Array.Resize(ref sig, sig.Length - skip);
		if (sig.Length < 64)
			Array.Resize(ref sig, 64);

		byte[] crt;
		try
		{
			// Recorded before the lookup so getLastKeyIdentifier reports the key even when no
			// certificate is found.
			lastKeyID = (byte[])kid.Clone();
			crt = trustedUa.findCertificate(CertificateFinder.FCM_KEYID, kid);
			if (crt == null)
				crt = loadAndCheckUaExtCertificate(kid);
			if (crt == null)
				return false;
		}
		catch (DsException)
		{
		return false;
		}

		MessageVerifierAlg verifier = algs.getVerifierAlg(null, null, "1.2.804.2.1.1.1.1.3.1.1", null, new Certificate(crt));
		verifier.update(prn);
		bool res = verifier.verify(sig);

		// The certificate is listed even when verification fails.
		signedByList.Add(crt);

		return res;
	}

	public bool ValidateUaExt(DataGroups idDatas)
	{
		byte[] encoded;
		// Absent or empty data groups 32 to 34 are skipped; parsing that runs past a buffer counts
		// as failure.
		for (int i = 32; i <= 34; i++)
		{
			encoded = idDatas.getData(i);
			if (encoded != null && encoded.Length > 0)
			{
				try
				{
					if (!validateUaRec(encoded))
						return false;
				}
				catch (IndexOutOfRangeException)
				{
					return false;
				}
			}
		}
	return true;
	}

	public byte[] getLastKeyIdentifier()
	{
		return lastKeyID;
	}

	internal byte[][] getSignedByList()
	{
		return signedByList.ToArray();
	}
}

}
