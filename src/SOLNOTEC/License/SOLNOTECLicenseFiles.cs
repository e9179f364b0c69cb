/*
 * Builds, sanitizes and parses license flag file names, and manages the flag files in the license
 * folders. A name joins a hex key, a sku and optionally an id, a version and a bundle, separated
 * by cSep; parse splits one back into a SkuKey. The class also reads the assembly's embedded XML
 * manifest for a driver version and a license-required flag. Failures are reported through
 * onException and produce a default result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        /// <summary>
        /// The directories are created in order. If one fails, the exception skips the rest.
        /// </summary>
        public static void ensureDirs()
        {
            onConsole?.Invoke("Ensure Dirs");
            try
            {
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cRoot);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
            }
            catch (Exception e)
            {
                onException?.Invoke("Ensure Dirs", e);
            }
        }

        /// <summary>
        /// delete catches its own errors, so one file that cannot be deleted does not stop the
        /// others; only a failure to list the folder ends the loop.
        /// </summary>
        public static void clearFolder(string folder)
        {
            onConsole?.Invoke("Clear Folder: " + folder);
            try
            {
                foreach (var name in SOLNOTECFile.List(folder, "*"))
                {
                    delete(folder, name);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("Clear Folder", e);
            }
        }

        /// <summary>
        /// Trailing empty fields are left out, but inner ones are kept once a later field is
        /// present. Example: key "ab-12", sku "X", empty id, version "1.2" gives AB-12, sep, X,
        /// sep, nothing, sep, 1.2. Only the sku is not sanitized, so parse can split the name back
        /// only if the sku contains no separator.
        /// </summary>
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke("Entry Name: " + sku + ", " + id + ", " + version + ", " + bundle);
            var p = fileKey(key) + SOLNOTECLicensePaths.cSep + sku ;
            var d = fileId(id);
            var v = fileVersion(version);
            var bun = (isBundle(bundle) ? bundle : string.Empty);
            if (bun != string.Empty)
            {
                return p + SOLNOTECLicensePaths.cSep + d + SOLNOTECLicensePaths.cSep + v + SOLNOTECLicensePaths.cSep + bun;
            }
            if (v != string.Empty)
            {
                return p + SOLNOTECLicensePaths.cSep + d + SOLNOTECLicensePaths.cSep + v;
            }
            return (d != string.Empty
                ? p + SOLNOTECLicensePaths.cSep + d
                : p);
        }

        /// <summary>
        /// Keeps only digits and dots and stops at 16 kept characters; other characters are
        /// skipped, not treated as an end. Example: " v1.2.3-beta " gives "1.2.3".
        /// </summary>
        public static string fileVersion(string version)
        {
            onConsole?.Invoke("File Version");
            var clean = string.Empty;
            var s = (version ?? string.Empty).Trim();
            int i = 0;
            while(i < s.Length)
            {
                char c = s[i];
                
                if (clean.Length == 16)
                {
                    break;
                }
                if (c == '.' || (c >= '0' && c <= '9'))
                {
                    clean += c.ToString();
                }

                i++;
            }
            return clean;
        }

        /// <summary>
        /// Keeps ASCII letters and digits with their case unchanged, up to 32 characters.
        /// </summary>
        public static string fileId(string id)
        {
            onConsole?.Invoke("File ID");
            var clean = string.Empty;
            var s = (id ?? string.Empty).Trim();
            int i = 0;
            while(i < s.Length)
            {
                char c = s[i];

                if (clean.Length == 32)
                {
                    break;
                }
               
                if (
                    (c >= '0' && c <= '9') ||
                    (c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z'))
                {
                    clean += c.ToString();
                }

                i++;
            }

            return clean;
        }

        /// <summary>
        /// Returns the trimmed, upper-cased key when it is at most 64 characters and made only of
        /// hex digits and dashes; otherwise returns cBadKey. Example: "ab-12" gives "AB-12", "xyz"
        /// gives cBadKey, and an empty key stays empty.
        /// </summary>
        public static string fileKey(string key)
        {
            onConsole?.Invoke("File Key");
            var up = (key ?? string.Empty).Trim().ToUpper();
            if (up.Length > 64)
            {
                return SOLNOTECLicensePaths.cBadKey;
            }
            foreach (var c in up)
            {
                if (c == '-')
                {
                    continue;
                }
                if (c < '0' || c > '9')
                {
                    if (c < 'A' || c > 'F') return SOLNOTECLicensePaths.cBadKey;
                }
            }
            return up;
        }

        /// <summary>
        /// With an empty key, entryName starts with the separator, so the result is cFreeKey, sep,
        /// sku and so on. parse then reads cFreeKey as the key, which is what isFree checks.
        /// </summary>
        public static string freeName(string sku, string id = "", string version = "")
        {
            onConsole?.Invoke("Free Name: " + sku + ", " + id + ", " + version);
            return SOLNOTECLicensePaths.cFreeKey + entryName(sku, string.Empty, id, version);
        }
        public static bool isFree(SkuKey sk)
        {
            onConsole?.Invoke("Is Free, sku: " + sk.sku);
            return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey, StringComparison.Ordinal);
        }

        public static string siteName(string key)
        {
            onConsole?.Invoke("Site Name");
            return entryName(SOLNOTECLicensePaths.cSiteSku, key);
        }

        /// <summary>
        /// Matching is exact and case-sensitive against the cBundles list.
        /// </summary>
        public static bool isBundle(string bundle)
        {
            onConsole?.Invoke("Is Bundle: " + bundle);
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        /// <summary>
        /// bundleSku and bundleOfSku are inverses: a bundle maps to cBundlePrefix plus the bundle,
        /// and the reverse lookup accepts only the names in cBundles.
        /// </summary>
        public static string bundleSku(string bundle)
        {
            onConsole?.Invoke("Bundle Sku: " + bundle);
            if (!isBundle(bundle))
            {
                return string.Empty;
            }
            return SOLNOTECLicensePaths.cBundlePrefix + bundle;
        }

        public static string bundleOfSku(string sku)
        {
            onConsole?.Invoke("Bundle of Sku: " + sku);   
            foreach (var bundle in SOLNOTECLicensePaths.cBundles)
            {
                if (string.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + bundle, StringComparison.Ordinal))
                {
                    return bundle;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// An unknown bundle gives an empty sku, so the name becomes the key followed by the
        /// separator.
        /// </summary>
        public static string bundleName(string bundle, string key)
        {
            onConsole?.Invoke("Bundle Name: " + bundle);
            return entryName(bundleSku(bundle), key);
        }

        public static void writeFlag(string folder, string name)
        {
            onConsole?.Invoke("Write Flag: " + folder + ", " + name);
            flagWrite(folder, name);
        }

        /// <summary>
        /// Existing flag files are left untouched; a new one is written atomically and empty, so
        /// only its presence carries meaning.
        /// </summary>
        private static void flagWrite(string folder, string name)
        {
            onConsole?.Invoke("Flag Write: " + folder + ", " + name);
            try
            {
                if (SOLNOTECFile.Exists(folder, name))
                {
                    return;
                }
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception e)
            {
                onException?.Invoke("Write Flag", e);
            }
        }

        public static void delete(string folder, string name)
        {
            onConsole?.Invoke("Deleting Folder: " + folder + ", " + name);
            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception e)
            {
                onException?.Invoke("Delete", e);
            }
        }

        /// <summary>
        /// A name with 2 to 5 separated parts is an entry, and missing trailing fields come back
        /// empty. A name with no separator or more than five parts is kept whole as the sku, with
        /// isEntry false and an empty key.
        /// </summary>
        public static SkuKey parse(string name)
        {
            onConsole?.Invoke("Entry Name: " + name);
            var parts = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);
            var isEntry = parts.Length >= 2 && parts.Length <= 5;
            return new SkuKey
            {
                sku     = isEntry ? parts[1]         : (name ?? string.Empty),
                key     = isEntry ? parts[0]         : string.Empty,
                id      = isEntry && parts.Length >= 3 ? parts[2] : string.Empty,
                version = isEntry && parts.Length >= 4 ? parts[3] : string.Empty,
                bundle  = isEntry && parts.Length == 5 ? parts[4] : string.Empty,
                isEntry = isEntry,
            };
        }

        /// <summary>
        /// If enumeration fails partway, the entries gathered so far are returned.
        /// </summary>
        public static List<SkuKey> list(string folder)
        {
            onConsole?.Invoke("List, folder: " + folder);
            var all = new List<SkuKey>();
            try
            {
                foreach (var name in SOLNOTECFile.List(folder, "*"))
                {
                    all.Add(parse(name));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("List", e);
            }
            return all;
        }

        /// <summary>
        /// Returns the four-part number after "SOLNOTECVersion:" in the manifest, or an empty
        /// string when the manifest or that marker is missing.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke("Driver Version Request");
            var m = Regex.Match(manifest(assembly), @"SOLNOTECVersion:\s*(\d+\.\d+\.\d+\.\d+)");
            if (!m.Success)
            {
                return string.Empty;
            }
            return m.Groups[1].Value;
        }

        /// <summary>
        /// The result has three states: true or false from the LicenseRequired tag, or null when
        /// the tag or the manifest is absent.
        /// </summary>
        public static bool? licenseRequired(Assembly assembly)
        {
            onConsole?.Invoke("License Required Request");
            var m = Regex.Match(
                manifest(assembly),
                @"<LicenseRequired>\s*(true|false)\s*</LicenseRequired>",
                RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return null;
            }
            return string.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the first resource whose name ends, case-insensitively, with the assembly name plus
        /// ".xml". An empty string means there was no such resource or reading it failed.
        /// </summary>
        private static string manifest(Assembly a)
        {
            onConsole?.Invoke("Manifest Request");
            try
            {
                var suffix = a.GetName().Name + ".xml";
                foreach (var res in a.GetManifestResourceNames())
                {
                    if (res.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var s = a.GetManifestResourceStream(res))
                        using (var r = new StreamReader(s))
                        {
                            return r.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("Manifest Request", e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Development mode depends only on whether the cDevelopment marker file exists in the
        /// cForce folder.
        /// </summary>
        public static bool isDevelopment()
        {
            onConsole?.Invoke("Is Development");
            try
            {
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cForce, SOLNOTECLicensePaths.cDevelopment);
            }
            catch (Exception e)
            {
                onException?.Invoke("Is Development", e);
            }
            return false;
        }

        /// <summary>
        /// A cAll file in the folder counts as a flag for every sku.
        /// </summary>
        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke("Flag Exists: " + folder + ", " + sku);
            try
            {
                if (SOLNOTECFile.Exists(folder, sku))
                {
                    return true;
                }
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("Flag Exists", e);
            }
            return false;
        }
    }
}
