namespace SOLNOTEC.License
{
    /* One licence entry of the extensions folder, as SOLNOTECLicenseFiles names it. */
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
