/*
 * Stand-ins for RSACng and CertificateRequest, which Mono does not implement. BouncyCastle makes the
 * RSA key and the real X.509 v3 certificates, signed SHA-256 with PKCS#1 by the issuer's key. Mono
 * cannot attach a private key to an X509Certificate2, so the key of each certificate made here is
 * kept by its thumbprint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

class RSACng : RSA
{
    RSAParameters parameters;

    public RSACng(int keySize)
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), keySize));
        parameters = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)generator.GenerateKeyPair().Private);
        KeySizeValue = keySize;
    }

    public override RSAParameters ExportParameters(bool includePrivateParameters)
    {
        return includePrivateParameters ? parameters : new RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent };
    }

    public override void ImportParameters(RSAParameters parameters) { this.parameters = parameters; }
}

class CertificateRequest
{
    static readonly Dictionary<string, RSA> keys = new Dictionary<string, RSA>();
    readonly string subject;
    readonly RSA key;

    public CertificateRequest(string subject, RSA key, HashAlgorithmName hash, RSASignaturePadding padding)
    {
        this.subject = subject;
        this.key = key;
    }

    public Collection<X509Extension> CertificateExtensions { get; } = new Collection<X509Extension>();

    public PublicKey PublicKey
    {
        get
        {
            var p = key.ExportParameters(false);
            byte[] encoded = new Org.BouncyCastle.Asn1.X509.RsaPublicKeyStructure(new BigInteger(1, p.Modulus), new BigInteger(1, p.Exponent)).GetDerEncoded();
            return new PublicKey(new Oid("1.2.840.113549.1.1.1"), new AsnEncodedData(new byte[] { 5, 0 }), new AsnEncodedData(encoded));
        }
    }

    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        return Sign(subject, key, notBefore, notAfter, Guid.NewGuid().ToByteArray());
    }

    public X509Certificate2 Create(X509Certificate2 issuer, DateTimeOffset notBefore, DateTimeOffset notAfter, byte[] serialNumber)
    {
        return Sign(issuer.Subject, keys[issuer.Thumbprint], notBefore, notAfter, serialNumber);
    }

    X509Certificate2 Sign(string issuer, RSA issuerKey, DateTimeOffset notBefore, DateTimeOffset notAfter, byte[] serialNumber)
    {
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(new BigInteger(1, serialNumber));
        generator.SetIssuerDN(new Org.BouncyCastle.Asn1.X509.X509Name(issuer));
        generator.SetSubjectDN(new Org.BouncyCastle.Asn1.X509.X509Name(subject));
        generator.SetNotBefore(notBefore.UtcDateTime);
        generator.SetNotAfter(notAfter.UtcDateTime);
        generator.SetPublicKey(DotNetUtilities.GetRsaPublicKey(key.ExportParameters(false)));
        foreach (var extension in CertificateExtensions)
            generator.AddExtension(extension.Oid.Value, extension.Critical, Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(extension.RawData));
        var signer = new Asn1SignatureFactory("SHA256WITHRSA", DotNetUtilities.GetRsaKeyPair(issuerKey.ExportParameters(true)).Private);
        var certificate = new X509Certificate2(generator.Generate(signer).GetEncoded());
        keys[certificate.Thumbprint] = key;
        return certificate;
    }
}
