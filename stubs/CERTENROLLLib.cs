// Stand-in for Windows' certificate-enrollment COM library (CertEnroll), which cannot be had here:
// only the members CertUtil calls, doing the real work with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CERTENROLLLib
{
    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE = 0, XCN_CERT_X500_NAME_STR = 3 }

    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2 }

    public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1 }

    public class CX500DistinguishedName
    {
        internal X509Name Name;

        public void Encode(string strName, X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE)
        {
            Name = new X509Name(strName);
        }
    }

    public class CX509PrivateKey
    {
        internal AsymmetricCipherKeyPair KeyPair;

        public string ProviderName { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }

        /// <summary>
        /// Only makes an RSA pair of Length bits in memory. ProviderName, MachineContext, KeySpec
        /// and ExportPolicy are ignored, whereas CertEnroll creates the key in the named provider's
        /// key container and keeps it there.
        /// </summary>
        public void Create()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), Length));
            KeyPair = generator.GenerateKeyPair();
        }
    }

    public class CObjectId
    {
        internal string Value;
        internal string AlgorithmName;

        /// <summary>
        /// The group and flag arguments are ignored; the name must be one BouncyCastle knows as a
        /// digest, and is later reused to name the signature algorithm.
        /// </summary>
        public void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags, AlgorithmFlags AlgFlags, string strAlgorithmName)
        {
            AlgorithmName = strAlgorithmName;
            Value = DigestUtilities.GetObjectIdentifier(strAlgorithmName).Id;
        }

        public void InitializeFromValue(string strValue)
        {
            Value = strValue;
        }
    }

    public class CObjectIds : List<CObjectId> { }

    public class CX509Extension
    {
        internal DerObjectIdentifier Oid;
        internal Asn1Encodable Value;
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds pValue)
        {
            Oid = X509Extensions.ExtendedKeyUsage;
            Value = new DerSequence(pValue.ConvertAll(o => (Asn1Encodable)new DerObjectIdentifier(o.Value)).ToArray());
        }
    }

    public class CX509Extensions : List<CX509Extension> { }

    public class CX509CertificateRequestCertificate
    {
        internal CX509PrivateKey PrivateKey;
        internal X509Certificate Certificate;

        public CX500DistinguishedName Subject { get; set; }
        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public CX509Extensions X509Extensions { get; } = new CX509Extensions();
        public CObjectId HashAlgorithm { get; set; }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey, string strTemplateName)
        {
            PrivateKey = pPrivateKey;
        }

        /// <summary>
        /// Builds the certificate and signs it with the request's own key.
        /// </summary>
        public void Encode()
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, new SecureRandom()));
            generator.SetSubjectDN(Subject.Name);
            generator.SetIssuerDN(Issuer.Name);
            generator.SetNotBefore(NotBefore.ToUniversalTime());
            generator.SetNotAfter(NotAfter.ToUniversalTime());
            generator.SetPublicKey(PrivateKey.KeyPair.Public);
            foreach (var extension in X509Extensions)
            {
                generator.AddExtension(extension.Oid, false, extension.Value);
            }
            Certificate = generator.Generate(new Asn1SignatureFactory(HashAlgorithm.AlgorithmName + "WITHRSA", PrivateKey.KeyPair.Private));
        }
    }

    public class CX509Enrollment
    {
        private CX509CertificateRequestCertificate request;
        private X509Certificate installed;

        public string CertificateDescription { get; set; }

        public void InitializeFromRequest(CX509CertificateRequestCertificate pRequest)
        {
            request = pRequest;
        }

        public string CreateRequest(EncodingType Encoding)
        {
            return Convert.ToBase64String(request.Certificate.GetEncoded());
        }

        /// <summary>
        /// Takes the certificate back as the answer to the request; it must carry the request's key.
        /// </summary>
        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword)
        {
            var certificate = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(strResponse));
            if (!certificate.GetPublicKey().Equals(request.PrivateKey.KeyPair.Public))
            {
                throw new InvalidOperationException("The response does not answer this request");
            }
            if (!certificate.IssuerDN.Equivalent(request.Issuer.Name) && (Restrictions & InstallResponseRestrictionFlags.AllowUntrustedRoot) == 0)
            {
                throw new InvalidOperationException("The response's issuer is not trusted");
            }
            // The certificate is only kept in this object, unlike CertEnroll, which installs it
            // into the Windows certificate store.
            installed = certificate;
        }

        public string CreatePFX(string strPassword, PFXExportOptions ExportOptions, EncodingType Encoding)
        {
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("localhost", new AsymmetricKeyEntry(request.PrivateKey.KeyPair.Private), new[] { new X509CertificateEntry(installed) });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, strPassword.ToCharArray(), new SecureRandom());
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
