using CERTENROLLLib;
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace Agilent.RedCargo.Connectivity.Agent.Models
{
	/// <summary>
	/// Creates a self-signed "localhost" certificate and binds it in http.sys to port 9443 for
	/// every local address.
	/// </summary>
	static class CertUtil
	{
		static X509Certificate2 CreateSelfSignedCertificate(string subjectName)
		{
			// create DN for subject and issuer
			var dn = new CX500DistinguishedName();
			dn.Encode("CN=" + subjectName, X500NameFlags.XCN_CERT_X500_NAME_STR);

			var dnForIssuer = new CX500DistinguishedName();
			dnForIssuer.Encode("CN=Agilent RedCargo", X500NameFlags.XCN_CERT_X500_NAME_STR);

			// create a new private key for the certificate
			CX509PrivateKey privateKey = new CX509PrivateKey();
			privateKey.ProviderName = "Microsoft Base Cryptographic Provider v1.0";
			// With MachineContext set, the key goes to the machine key set, so creating it needs
			// rights to that store.
			privateKey.MachineContext = true;
			privateKey.Length = 2048;
			privateKey.KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
			privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
			privateKey.Create();

			// Use the stronger SHA512 hashing algorithm
			var hashobj = new CObjectId();
			hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
				ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
				AlgorithmFlags.AlgorithmFlagsNone, "SHA512");

			// Add extended key usage
			var oid = new CObjectId();
			oid.InitializeFromValue("1.3.6.1.5.5.7.3.1");
			var oidlist = new CObjectIds();
			oidlist.Add(oid); // Server Authentication
			var eku = new CX509ExtensionEnhancedKeyUsage();
			eku.InitializeEncode(oidlist);

			// create the self signing request
			var cert = new CX509CertificateRequestCertificate();
			cert.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, privateKey, "");
			cert.Subject = dn;
			cert.Issuer = dnForIssuer;
			// Backdating by two days tolerates clock differences. 1825 days gives about five years
			// of validity.
			cert.NotBefore = DateTime.Now.AddDays(-2);
			cert.NotAfter = DateTime.Now.AddDays(1825);
			cert.X509Extensions.Add((CX509Extension)eku); // add the EKU
			cert.HashAlgorithm = hashobj; // Specify the hashing algorithm
			cert.Encode(); // encode the certificate

			// Do the final enrollment process
			var enroll = new CX509Enrollment();
			enroll.InitializeFromRequest(cert); // load the certificate
			enroll.CertificateDescription = "Authentication for Red Cargo Agent"; // Set a description
			// The request is installed back as its own response, which is what makes the
			// certificate self-signed. AllowUntrustedRoot is required because its issuer is no
			// trusted root.
			string csr = enroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64); // Output the request in base64

			// and install it back as the response
			enroll.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedRoot, // using Regular cert		
								   csr, EncodingType.XCN_CRYPT_STRING_BASE64, ""); // no password
			// output a base64 encoded PKCS#12
			string base64encoded = enroll.CreatePFX("", // no password, this is for internal consumption
				PFXExportOptions.PFXExportChainWithRoot, EncodingType.XCN_CRYPT_STRING_BASE64);

			// instantiate the target class with the PKCS#12 data (and the empty password)
			return new X509Certificate2(
				System.Convert.FromBase64String(base64encoded), "",
				// mark the private key as exportable
				X509KeyStorageFlags.Exportable
			);
		}

		static void RemoveCertForSSL()
		{
			var remove = new Process();
			remove.StartInfo = new ProcessStartInfo()
			{
				WindowStyle = ProcessWindowStyle.Hidden,
				FileName = "cmd.exe",
				Arguments = "/c netsh http delete sslcert ipport=0.0.0.0:9443"
			};
			remove.Start();
			remove.WaitForExit();
		}

		//Register certificate ssl on new port
		static void RegisterCertForSSL(X509Certificate2 cert)
		{
			// The port must match RemoveCertForSSL. The binding is keyed by certhash, so it points
			// at this certificate's thumbprint.
			var add = new Process();
			add.StartInfo = new ProcessStartInfo()
			{
				WindowStyle = ProcessWindowStyle.Hidden,
				FileName = "cmd.exe",
				Arguments = @"/c netsh http add sslcert ipport=0.0.0.0:9443"
				+ @" appid={12345678-db90-4b66-8b01-88f7af2e36bf} certhash=" + cert.Thumbprint
			};

			add.Start();
			add.WaitForExit();
		}

		/// <summary>
		/// Returns true only when a new certificate was created and bound.
		/// </summary>
		public static bool CheckCert()
		{
			bool isAddCert = false;
			string subject = "localhost";

			X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			my.Open(OpenFlags.ReadWrite);
			// Only the agent's own certificate counts, and only while it is in its validity period.
			// In that case the binding is left as it is.
			if (my.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, "CN=Agilent RedCargo", false)
				.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
				.Find(X509FindType.FindBySubjectName, subject, false).Count == 0)
			{
				// remove old cert
				RemoveCertForSSL();

				// create new cert
				X509Certificate2 newcert = CreateSelfSignedCertificate(subject);
				// The old binding is removed before this, since it still references the previous
				// certificate's thumbprint.
				my.Add(newcert);

				// register to ssl
				RegisterCertForSSL(newcert);

				isAddCert = true;
			}

			my.Close();
			return isAddCert;
		}
	}
}
