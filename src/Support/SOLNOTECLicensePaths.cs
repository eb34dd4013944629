namespace SOLNOTEC.Support
{
    /// <summary>
    /// Names used in licence file names. None of them can be taken for a key (a key holds only hex
    /// digits and '-'), and none holds the separator '~'.
    /// </summary>
    public static class SOLNOTECLicensePaths
    {
        public const string cNoKey = "NOKEY";
        public const string cBadKey = "BADKEY";
        public const string cSiteSku = "SITE";
        public const string cBundleSkuHead = "BUNDLE-";
        public static readonly string[] cBundles = { "HOME", "ENERGY" };
    }

    /// <summary>The parts of a licence file name.</summary>
    public class SkuKey
    {
        public string sku = string.Empty;
        public string key = string.Empty;
        public string id = string.Empty;
        public string version = string.Empty;
        public string bundle = string.Empty;
        public bool isEntry;
    }
}
