#pragma warning disable 1591

namespace CERTENROLLLib
{

    [System.Runtime.InteropServices.TypeIdentifier()]
    [System.Runtime.InteropServices.Guid("728AB303-217D-11DA-B2A4-000E7BBB2B09")]
    [System.Runtime.InteropServices.ComImport()]
    public interface IX500DistinguishedName
    {
        /// <summary>
        /// The call goes through COM, so parameter order, types and the BStr marshalling must match
        /// the native interface; leaving out NameFlags passes XCN_CERT_NAME_STR_NONE.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1610743809)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Encode([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string strName, [System.Runtime.InteropServices.In()] X500NameFlags NameFlags = (X500NameFlags.XCN_CERT_NAME_STR_NONE));
    }

    /// <summary>
    /// Values must equal the native ones. Several names share a number: FIRST_ALG equals HASH (1)
    /// and LAST_ALG equals SIGN (4), so the algorithm groups span 1 to 4.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.ObjectIdGroupId")]
    public enum ObjectIdGroupId
    {

        XCN_CRYPT_ANY_GROUP_ID = 0,

        XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1,

        XCN_CRYPT_ENCRYPT_ALG_OID_GROUP_ID = 2,

        XCN_CRYPT_PUBKEY_ALG_OID_GROUP_ID = 3,

        XCN_CRYPT_SIGN_ALG_OID_GROUP_ID = 4,

        XCN_CRYPT_RDN_ATTR_OID_GROUP_ID = 5,

        XCN_CRYPT_EXT_OR_ATTR_OID_GROUP_ID = 6,

        XCN_CRYPT_ENHKEY_USAGE_OID_GROUP_ID = 7,

        XCN_CRYPT_POLICY_OID_GROUP_ID = 8,

        XCN_CRYPT_TEMPLATE_OID_GROUP_ID = 9,

        XCN_CRYPT_LAST_OID_GROUP_ID = 10,

        XCN_CRYPT_FIRST_ALG_OID_GROUP_ID = 1,

        XCN_CRYPT_LAST_ALG_OID_GROUP_ID = 4,

        /// <summary>
        /// 65535 keeps the low 16 bits for the group id, while the flags sit above: 1073741824 is
        /// 0x40000000 and -2147483648 is 0x80000000 stored as a signed int.
        /// </summary>
        XCN_CRYPT_GROUP_ID_MASK = 65535,

        XCN_CRYPT_OID_PREFER_CNG_ALGID_FLAG = 1073741824,

        XCN_CRYPT_OID_DISABLE_SEARCH_DS_FLAG = -2147483648,

        /// <summary>
        /// 268369920 is 0x0FFF0000, bits 16 to 27; with the shift of 16, (value &amp; mask)
        /// &gt;&gt; 16 moves that field down to the low bits. KEY_LENGTH_MASK uses the same bits.
        /// </summary>
        XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_MASK = 268369920,

        XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_SHIFT = 16,

        XCN_CRYPT_KEY_LENGTH_MASK = 268369920,
    }

    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.ObjectIdPublicKeyFlags")]
    public enum ObjectIdPublicKeyFlags
    {

        XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0,

        /// <summary>
        /// -2147483648 is the top bit 0x80000000 as a signed int; the two flags occupy different
        /// bits, so they can be combined.
        /// </summary>
        XCN_CRYPT_OID_INFO_PUBKEY_SIGN_KEY_FLAG = -2147483648,

        XCN_CRYPT_OID_INFO_PUBKEY_ENCRYPT_KEY_FLAG = 1073741824,
    }

    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.InstallResponseRestrictionFlags")]
    public enum InstallResponseRestrictionFlags
    {
        /// <summary>
        /// The values are powers of two, so they combine: AllowUntrustedCertificate |
        /// AllowUntrustedRoot is 6.
        /// </summary>
        AllowNone = 0,
        AllowNoOutstandingRequest = 1,
        AllowUntrustedCertificate = 2,
        AllowUntrustedRoot = 4,
    }

    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.PFXExportOptions")]
    public enum PFXExportOptions
    {
        /// <summary>
        /// Plain choices, not bits to combine.
        /// </summary>
        PFXExportEEOnly = 0,
        PFXExportChainNoRoot = 1,
        PFXExportChainWithRoot = 2,
    }

    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509CertificateEnrollmentContext")]
    public enum X509CertificateEnrollmentContext
    {
        ContextNone = 0,
        ContextUser = 1,
        ContextMachine = 2,
        ContextAdministratorForceMachine = 3,
    }

    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509KeySpec")]
    public enum X509KeySpec
    {

        XCN_AT_NONE = 0,

        XCN_AT_KEYEXCHANGE = 1,

        XCN_AT_SIGNATURE = 2,
    }

    [System.Runtime.InteropServices.TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.AlgorithmFlags")]
    public enum AlgorithmFlags
    {
        AlgorithmFlagsNone = 0,
        AlgorithmFlagsWrap = 1,
    }
}
