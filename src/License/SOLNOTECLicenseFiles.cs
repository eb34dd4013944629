/*
 * Builds, parses and manages the empty marker files that record licences, free entries and debug
 * flags in the "licensables", "free" and "debug" folders. An entry name joins a normalised key and
 * a SKU with '~', optionally followed by an id, version and bundle; parse splits such a name back
 * into a SkuKey. The class also reads the version and licence requirement from the assembly's
 * embedded yaml resource. File operations catch their exceptions, report them through onException
 * and fall back to a neutral result.
 */
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using System.Reflection;
using SOLNOTEC.Support;
using System.IO;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string>? onConsole;
        public static Action<string, Exception>? onException;
        /// <summary>
        /// All three share one try, so a failure stops the remaining directories from being
        /// created.
        /// </summary>
        public static void ensureDirs()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs()");
            try
            {
                SOLNOTECFile.EnsureDirectory("licensables");
                SOLNOTECFile.EnsureDirectory("free");
                SOLNOTECFile.EnsureDirectory("debug");
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs()", ex);
            }
        }

        /// <summary>
        /// Each deletion reports its own failure and the loop continues, while a failure listing
        /// the folder ends the call.
        /// </summary>
        public static void clearFolder(string folder)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.clearFolder() folder:{folder}");
            try
            {
                foreach (string name in SOLNOTECFile.List(folder, "*.txt"))
                {
                    delete(folder, name);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.clearFolder()", ex);
            }
        }

        /// <summary>
        /// The key is normalised by fileKey first, so an empty or malformed key still produces a
        /// name, with the cNoKey or cBadKey marker in front.
        /// </summary>
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.entryName(1) sku:{sku} id:{id} version:{version} bundle:{bundle}");
            return entryName_(fileKey(key), sku, id, version, bundle);
        }

        /// <summary>
        /// Fields are included up to the last non-empty one, and empty ones keep their place. Key
        /// K, sku S and bundle B with no id or version give "K~S~~~B", while id 12 and version 1.0
        /// give "K~S~12~1.0". A bundle not in cBundles is dropped.
        /// </summary>
        static string entryName_(string fileKey, string sku, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.entryName_(1) sku:{sku} id:{id} version:{version} bundle:{bundle}");
            string name = string.Format("{0}{1}{2}", fileKey, '~', sku);
            string id_ = fileId(id);
            string version_ = fileVersion(version);
            string bundle_ = isBundle(bundle) ? bundle : string.Empty;
            if (bundle_ != string.Empty)
                return string.Format("{0}{1}{2}{3}{4}{5}{6}", name, '~', id_, '~', version_, '~', bundle_);
            else if (version_ != string.Empty)
                return string.Format("{0}{1}{2}{3}{4}", name, '~', id_, '~', version_);
            else if (id_ != string.Empty)
                return string.Format("{0}{1}{2}", name, '~', id_);
            else
                return name;
        }

        /// <summary>
        /// Keeps only digits and dots, up to 16 characters: " v1.2.3-beta " becomes "1.2.3", and
        /// null gives an empty string.
        /// </summary>
        public static string fileVersion(string version)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.version()");
            string result = string.Empty;
            string text = (version ?? string.Empty).Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (result.Length == 16)
                    break;
                if (c == '.' || c >= '0' && c <= '9')
                {
                    result += c.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps ASCII letters and digits only, up to 32 characters, so "ab-12 cd" becomes
        /// "ab12cd".
        /// </summary>
        public static string fileId(string id)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.id()");
            string result = string.Empty;
            string text = (id ?? string.Empty).Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (result.Length == 32)
                    break;
                if (c >= '0' && c <= '9' || (c >= 'A' && c <= 'Z') || c >= 'a' && c <= 'z')
                {
                    result += c.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// After trimming and upper-casing, accepts up to 64 characters made of digits, A to F and
        /// '-'. "ab-12" becomes "AB-12", while a key containing 'G' gives cBadKey.
        /// </summary>
        public static string fileKey(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey(1)");
            string key_ = (key ?? string.Empty).Trim().ToUpper();
            if (key_ == string.Empty)
                return SOLNOTECLicensePaths.cNoKey;
            if (key_.Length > 64)
                return SOLNOTECLicensePaths.cBadKey;
            foreach (char c in key_)
                if (c != '-' && (c < '0' || c > '9') && (c < 'A' || 'F' < c))
                    return SOLNOTECLicensePaths.cBadKey;
            return key_;
        }

        /// <summary>
        /// A free entry is an entry name with the cNoKey marker in place of a key.
        /// </summary>
        public static string freeName(string sku, string id = "", string version = "")
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.freeName(1) sku:{sku} id:{id} version:{version}");
            return entryName_(SOLNOTECLicensePaths.cNoKey, sku, id, version);
        }

        /// <summary>
        /// parse maps the cNoKey marker to an empty key, so names built by freeName come back as
        /// free.
        /// </summary>
        public static bool isFree(SkuKey sk)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.isFree(1) sku:{sk.sku}");
            return sk.isEntry && (string.Equals(sk.key, string.Empty, StringComparison.Ordinal));
        }

        public static string siteName(string key)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.siteName(1).");
            return entryName(SOLNOTECLicensePaths.cSiteSku, key, string.Empty, string.Empty, string.Empty);
        }

        public static bool isBundle(string bundle)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.isBundle(1) bundle:{bundle}");
            // The match against the listed bundle names is exact and case-sensitive.
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        public static string bundleSku(string bundle)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.bundleSku(1) bundle:{bundle}");
            if (!isBundle(bundle))
                return string.Empty;
            else
                return SOLNOTECLicensePaths.cBundleSkuHead + bundle;
        }

        /// <summary>
        /// Reverses bundleSku: the SKU must equal cBundleSkuHead plus a listed bundle exactly,
        /// otherwise the result is empty.
        /// </summary>
        public static string bundleOfSku(string sku)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.bundleOfSku(1) sku:{sku}");
            foreach (string bundle in SOLNOTECLicensePaths.cBundles)
                if (string.Equals(sku, SOLNOTECLicensePaths.cBundleSkuHead + bundle, StringComparison.Ordinal))
                    return bundle;
            return string.Empty;
        }

        public static string bundleName(string bundle, string key)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.bundleName(1) bundle:{bundle}");
            return entryName(bundleSku(bundle), key, string.Empty, string.Empty, string.Empty);
        }

        public static void writeFlag(string folder, string name)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.writeFlag(1) folder:{folder} name:{name}");
            writeFile(folder, name);
        }

        /// <summary>
        /// An existing file is left as it is; otherwise an empty file is written atomically.
        /// </summary>
        static void writeFile(string folder, string name)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.writeFile(1) folder:{folder} name:{name}");
            try
            {
                if (SOLNOTECFile.Exists(folder, name))
                    return;
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.wirteFile()", ex);
            }
        }

        public static void delete(string folder, string name)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.delete(1) folder:{folder} name:{name}");
            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.delete()", ex);
            }
        }

        /// <summary>
        /// Names with two to five '~'-separated parts count as entries; anything else becomes a
        /// non-entry whose sku is the whole name. Example: "K~S~12" gives key "K", sku "S", id
        /// "12", while "readme" gives sku "readme" with isEntry false.
        /// </summary>
        public static SkuKey parse(string name)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.parse(1) name:{name}");
            string[] parts = (name ?? string.Empty).Split(new char[] { '~' });
            bool isEntry = parts.Length >= 2 && parts.Length <= 5;
            SkuKey skuKey = new SkuKey
            {
                sku = isEntry ? parts[1] : (name ?? string.Empty),
                key = isEntry && parts[0] != SOLNOTECLicensePaths.cNoKey ? parts[0] : string.Empty,
                id = isEntry && parts.Length >= 3 ? parts[2] : string.Empty,
                version = isEntry && parts.Length >= 4 ? parts[3] : string.Empty,
                bundle = isEntry && parts.Length == 5 ? parts[4] : string.Empty,
                isEntry = isEntry
            };
            return skuKey;
        }

        /// <summary>
        /// A failure while listing is reported, and the entries collected before it are returned.
        /// </summary>
        public static List<SkuKey> list(string folder)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.list(1) folder:{folder}");
            List < SkuKey > files = new List<SkuKey>();
            try
            {
                foreach (string name in SOLNOTECFile.List(folder, "*.txt"))
                {
                    files.Add(parse(name));
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.list()", ex);
            }
            return files;
        }

        /// <summary>
        /// Returns the text after "version:" on the first line that starts with it, or empty when
        /// there is none.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.driverVersion()");
            Match match = Regex.Match(solnotecYaml(assembly), @"(?m)^version:\s*(.+)$");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Null means no licence line matched; otherwise the result is true only when its value is
        /// "required", ignoring case. Without multiline mode the pattern matches only when the
        /// licence line comes first, after any leading whitespace.
        /// </summary>
        public static bool? licenseRequired(Assembly assembly)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.licenseRequired()");
            Match match = Regex.Match(solnotecYaml(assembly), @"^\s*license:\s*([^\r\n]*)", RegexOptions.IgnoreCase);
            return match.Success ? (bool?)string.Equals(match.Groups[1].Value, "required", StringComparison.OrdinalIgnoreCase) : null;
        }

        /// <summary>
        /// Uses the first manifest resource whose name ends, ignoring case, with the assembly name
        /// plus ".solnotec.yaml"; the result is empty when none exists or reading fails.
        /// </summary>
        static string solnotecYaml(Assembly assembly)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.solnotecYaml()");
            try
            {
                string name = assembly.GetName().Name + ".solnotec.yaml";
                foreach (string resourceName in assembly.GetManifestResourceNames())
                {
                    if (resourceName.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.solnotecYaml()", ex);
            }
            return string.Empty;
        }

        public static bool isDevelopment()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment()");
            try
            {
                return SOLNOTECFile.Exists("debug", "development");
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment()", ex);
            }
            return false;
        }

        /// <summary>
        /// A "development" file in the same folder also counts as present for any SKU.
        /// </summary>
        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke($"SOLNOTECLicenseFiles.flagExists(1) folder:{folder} sku:{sku}");
            try
            {
                // check specific file first
                if (SOLNOTECFile.Exists(folder, sku))
                    return true;
                if (SOLNOTECFile.Exists(folder, "development"))
                    return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.flagExists()", ex);
            }
            return false;
        }
    }
}
