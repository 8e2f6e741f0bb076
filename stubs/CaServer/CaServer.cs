// Stand-in for the certification authority's web server: serves revocation list files under /crl/
// and answers the certificate look-up POST /services/cmp/ from a folder of DER certificates, over
// HTTP on 127.0.0.1. Used in-process by the tests and as a program by the examples.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

public sealed class CaServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string crlFolder;
    private readonly string certFolder;
    private Thread thread;

    public CaServer(int port, string crlFolder, string certFolder)
    {
        this.crlFolder = crlFolder;
        this.certFolder = certFolder;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public void Start()
    {
        listener.Start();
        thread = new Thread(Serve) { IsBackground = true };
        thread.Start();
    }

    public void Stop()
    {
        if (listener.IsListening)
        {
            listener.Stop();
            thread.Join();
        }
    }

    public void Dispose()
    {
        Stop();
        listener.Close();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = listener.GetContext();
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return;
            }
            try
            {
                byte[] answer = Answer(ctx.Request, out string contentType);
                if (answer == null)
                {
                    ctx.Response.StatusCode = 404;
                }
                else
                {
                    ctx.Response.ContentType = contentType;
                    ctx.Response.ContentLength64 = answer.Length;
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                }
            }
            catch (Exception)
            {
                ctx.Response.StatusCode = 400;
            }
            try
            {
                ctx.Response.Close();
            }
            catch (HttpListenerException)
            {
            }
        }
    }

    private byte[] Answer(HttpListenerRequest rq, out string contentType)
    {
        contentType = "application/octet-stream";
        string path = rq.Url.AbsolutePath;
        if (rq.HttpMethod == "GET" && path.StartsWith("/crl/"))
        {
            contentType = "application/pkix-crl";
            string file = Path.Combine(crlFolder, Path.GetFileName(path.Substring(5)));
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        if (rq.HttpMethod == "POST" && path == "/services/cmp/")
        {
            contentType = "application/pkcs7-mime";
            MemoryStream body = new MemoryStream();
            rq.InputStream.CopyTo(body);
            byte[] keyId = Asn1OctetString.GetInstance(body.ToArray()).GetOctets();
            return ChainOf(keyId);
        }
        return null;
    }

    // A certificates-only SignedData (ContentInfo, DER) with the certificate of that subject key id
    // and its issuers found in the folder; null when the key id is unknown.
    private byte[] ChainOf(byte[] keyId)
    {
        List<X509Certificate> all = new List<X509Certificate>();
        if (Directory.Exists(certFolder))
        {
            X509CertificateParser parser = new X509CertificateParser();
            foreach (string file in Directory.GetFiles(certFolder))
            {
                try
                {
                    X509Certificate c = parser.ReadCertificate(File.ReadAllBytes(file));
                    if (c != null) all.Add(c);
                }
                catch (Exception)
                {
                }
            }
        }
        Asn1EncodableVector chain = new Asn1EncodableVector();
        X509Certificate cur = all.Find(c => Same(SubjectKeyId(c), keyId));
        while (cur != null && chain.Count < 10)
        {
            chain.Add(cur.CertificateStructure);
            if (cur.IssuerDN.Equivalent(cur.SubjectDN)) break;
            byte[] aki = AuthorityKeyId(cur);
            X509Certificate c0 = cur;
            cur = all.Find(c => c != c0 && (aki != null ? Same(SubjectKeyId(c), aki) : c.SubjectDN.Equivalent(c0.IssuerDN)));
        }
        if (chain.Count == 0) return null;
        SignedData sd = new SignedData(new DerSet(), new ContentInfo(CmsObjectIdentifiers.Data, null),
            new DerSet(chain), null, new DerSet());
        return new ContentInfo(CmsObjectIdentifiers.SignedData, sd).GetDerEncoded();
    }

    private static byte[] SubjectKeyId(X509Certificate c)
    {
        Asn1OctetString v = c.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
        return v == null ? null : Asn1OctetString.GetInstance(v.GetOctets()).GetOctets();
    }

    private static byte[] AuthorityKeyId(X509Certificate c)
    {
        Asn1OctetString v = c.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
        return v == null ? null : AuthorityKeyIdentifier.GetInstance(v.GetOctets()).KeyIdentifier?.GetOctets();
    }

    private static bool Same(byte[] a, byte[] b)
    {
        return a != null && b != null && a.AsSpan().SequenceEqual(b);
    }

    // Arguments: port crlFolder certFolder. Runs until killed.
    public static void Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: CaServer <port> <crlFolder> <certFolder>");
            Environment.Exit(2);
        }
        CaServer server = new CaServer(int.Parse(args[0]), args[1], args[2]);
        server.Start();
        Console.WriteLine("CaServer listening on http://127.0.0.1:" + args[0] + "/");
        Thread.Sleep(Timeout.Infinite);
    }
}
