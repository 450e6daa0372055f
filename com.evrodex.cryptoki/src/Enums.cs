/*
 * Integer enums whose values are passed to, or compared with, the module's numeric certificate,
 * object, key, session and user codes.
 */
namespace com.evrodex.cryptoki {
    public enum CertType : int {
        X509 = 0,
        X509_attr_cert = 1,
        Wtls = 2,
    }

    public enum CkObjectType : int {
        Data = 0,
        Certificate = 1,
        PublicKey = 2,
        PrivateKey = 3,
        SecretKey = 4,
        HardwareFeature = 5,
        DomainParameters = 6,
        /// <summary>
        /// int.MinValue sets only the top bit, which is 0x80000000 when read as an unsigned value.
        /// </summary>
        VendorDefined = int.MinValue,
    }

    public enum KeyType : int {
        Rsa = 0,
        Dsa = 1,
        DH = 2,
        Ecdsa = 3,
        /// <summary>
        /// Shares 3 with Ecdsa, so the two names are equal and turning 3 back into a name may give
        /// either; Cast128 and Cast5 share 24 the same way.
        /// </summary>
        Ec = 3,
        x942Dh = 4,
        Kea = 5,
        GenericSecret = 16,
        Rc2 = 17,
        Rc4 = 18,
        Des = 19,
        Des2 = 20,
        Des3 = 21,
        Cast = 22,
        Cast3 = 23,
        Cast5 = 24,
        Cast128 = 24,
        Rc5 = 25,
        Idea = 26,
        SkipJack = 27,
        Baton = 28,
        Juniper = 29,
        Cdmf = 30,
        Aes = 31,
        VendorDefined = int.MinValue,
    }

    public enum SessionType : int {
        /// <summary>
        /// Token.OpenSession passes this value unchanged as the open flags; ReadWrite adds the
        /// value 2 to ReadOnly's 4.
        /// </summary>
        ReadOnly = 4,
        ReadWrite = 6,
    }

    public enum UserType : int {
        SO = 0,
        User = 1,
    }
}
