// Identity for the update check. Url is the base the manifest and files are
// fetched from; ModulusHex and ExponentHex are the RSA public key in hex.
internal static class UpdateConfig {
    /// <summary>
    /// Keep the trailing slash, because resolving a relative path against a base URI without one
    /// drops the last path segment.
    /// </summary>
    public const string Url =
        "https://download.updates.example/";

    /// <summary>
    /// Must match the private key that signs update lists; changing it alone makes every signed
    /// list fail verification.
    /// </summary>
    public const string ModulusHex =
        "df5ada74ec1bcb82fa92c1213ec4792af8b6915cb2060ff6dd4082a77bc4d06b3f" +
        "73ffc7ccf2a9787579a1a9038c481d38326d8caa20c8b5223d372439a026570367" +
        "f961744bd06b2fb983067440da61814fee12869d339b77bb107318455514d0cb29" +
        "113f133a8188c74a9a168413d37fb13ef44c125ecbba49920c31df26245c001705" +
        "fcf69ad555b21c7c0b8b5dea480bc720434742d59115a52a0294574017c26f291d" +
        "abfe6acf8f8955b038216da5f2e9db1b9789b03e780b295a0247677936cdd099b2" +
        "f7b648f47b1f91809e69da942507c1a853986b039f31de46ea5999d33ac8e9e030" +
        "5d5e7e2302ff99dbdd5725cdc90c71c11df5405c9fe385b1862709b15700c76f78" +
        "5e621b55d3255550195ac0e537db2276fa0eceede39fea2f129676800ca01db25b" +
        "ac93dabc77ba43721e5d13be769267da876ec3afc6007f35c6373117f8210baaad" +
        "0e566a834a350de6685082d74d7e32e84d9ddc9b89ad39365d36015e112b51839c" +
        "4111b9f801b78c2c9b4b37da510e80ef33a71ab51f";

    /// <summary>
    /// Hex for 65537, the usual RSA public exponent.
    /// </summary>
    public const string ExponentHex = "010001";
}
