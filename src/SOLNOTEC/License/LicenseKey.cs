/*
 * Decides whether the product is licensed and reports each change. refresh runs check on a
 * repeating timer and after every applyKey, and it raises onLicensed the first time and whenever
 * the result flips. check passes at once when the assembly needs no licence. Otherwise it looks
 * for an entry whose sku is the product, the site sku or a bundle sku, and whose key matches the
 * key derived for that sku from this processor's MAC.
 */
using System;
using System.Linq;
using System.Reflection;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /* Licensed only by an entry of the extensions folder whose key belongs to this processor, or a manifest that needs none. */
    public class LicenseKey : IDisposable
    {
        public LicenseKey(Assembly assembly, int refreshSeconds)
        {
            _assembly = assembly;
            // The timer is not immediate, so the first timed check waits refreshSeconds;
            // isLicensed stays false until then unless applyKey runs first.
            _timer = new SOLNOTECTimer(refresh, refreshSeconds, true, false);
        }

        public Action onLicensed;

        public bool isLicensed { get; private set; }

        public void setID(string product)
        {
            _product = product ?? string.Empty;
        }

        /* A changed licence ID that is this processor's key for the product is kept as an entry. */
        public void applyKey(bool licensed, bool changed, string licenseID)
        {
            var id = SOLNOTECLicenseFiles.fileKey(licenseID);
            // Only a licensed, changed ID whose file key matches this processor's key for the
            // product gets written; any other input just leads to a recheck.
            if (licensed && changed && id == keyFor(_product))
            {
                SOLNOTECLicenseFiles.ensureDirs();
                SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cExtensions, SOLNOTECLicenseFiles.entryName(_product, id));
            }
            refresh();
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        private void refresh()
        {
            var now = check();
            lock (_timer)
            {
                // _checked lets the first result through even when it equals the initial false, so
                // listeners hear at least once.
                if (_checked && now == isLicensed)
                {
                    return;
                }
                _checked = true;
                isLicensed = now;
            }
            // Raised outside the lock, and only after isLicensed holds the new value.
            onLicensed?.Invoke();
        }

        private bool check()
        {
            if (SOLNOTECLicenseFiles.licenseRequired(_assembly) == false)
            {
                return true;
            }
            var skus = new[] { _product, SOLNOTECLicensePaths.cSiteSku }.Concat(SOLNOTECLicensePaths.cBundles.Select(SOLNOTECLicenseFiles.bundleSku));
            return SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cExtensions)
                .Any(e => e.isEntry && skus.Contains(e.sku) && e.key == keyFor(e.sku));
        }

        private static string keyFor(string sku)
        {
            return SOLNOTECLicenseFiles.fileKey(SOLNOTECLicenseKey.getKey(sku, SOLNOTECLicenseKey.MAC()));
        }

        private readonly Assembly _assembly;
        private readonly SOLNOTECTimer _timer;
        private string _product = string.Empty;
        private bool _checked;
    }
}
