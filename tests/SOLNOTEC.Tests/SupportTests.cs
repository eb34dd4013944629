/*
 * Tests for the support and licence helpers: the polling timer, licence key derivation, licence
 * file names and folders, the YAML embedded in the driver assembly, the debug switch and its flag
 * file, the control system's version, and the interlock list. TemporaryRoot points the file root
 * at a fresh temp folder for each test that touches files. The version test steers the console
 * stub through an environment variable. These are process-wide changes, which is why the assembly
 * runs its tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SupportTests
    {
        [Fact]
        public void PollingWaitsAPeriodAndGoesOnAfterAnException()
        {
            int calls = 0, exceptions = 0;
            using SOLNOTECPolling polling = new SOLNOTECPolling
            {
                onTimedout = () => { if (++calls == 1) throw new InvalidOperationException(); },
                onException = (m, e) => ++exceptions,
            };
            // With a period of 1 second, the first call is expected after a period and not at
            // once, so at 500 ms there are none.
            polling.Start(1);
            Thread.Sleep(500);
            Assert.Equal(0, calls);
            Thread.Sleep(1000);
            // At about 1.5 s, the first timed call has thrown and been passed to onException. The
            // count of two after PollNow shows that polling went on after the exception.
            polling.PollNow();
            Thread.Sleep(300);
            Assert.Equal(2, calls);
            Assert.Equal(1, exceptions);
        }

        [Fact]
        public void GetKeyIsSevenGroupsOfTheMd5OfDllAndMac()
        {
            string mac = SOLNOTECLicenseKey.MAC();
            // The stub MAC comes from this machine's interfaces, so the test needs one with a
            // six-byte address. The stub writes lowercase hex, but the pattern expects uppercase.
            Assert.Matches("^[0-9A-F]{2}(:[0-9A-F]{2}){5}$", mac);
            string key = SOLNOTECLicenseKey.getKey("solnotec", mac);
            Assert.Matches("^([0-9A-F]{4}-){6}[0-9A-F]{4}$", key);
            // The key is the first 28 hex digits of the MD5 of the UTF-16LE text "SOLNOTEC|" plus
            // the MAC, cut into seven groups of four. The product is passed as "solnotec" but
            // hashed in upper case.
            string md5 = Convert.ToHexString(MD5.HashData(Encoding.Unicode.GetBytes("SOLNOTEC|" + mac)));
            Assert.Equal(md5.Substring(0, 28), key.Replace("-", ""));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("other", mac));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("solnotec", "00:11:22:33:44:55"));
        }

        [Fact]
        public void LicenceFileNamesParseBack()
        {
            string name = SOLNOTECLicenseFiles.entryName("SKU1", " ab-12 ", "id 7!", "v1.2.3", "HOME");
            // The key is trimmed and uppercased and put first. The id loses its space and "!", and
            // the version loses its leading v, giving fields joined by "~".
            Assert.Equal("AB-12~SKU1~id7~1.2.3~HOME", name);
            SkuKey entry = SOLNOTECLicenseFiles.parse(name);
            Assert.Equal(("SKU1", "AB-12", "id7", "1.2.3", "HOME", true), (entry.sku, entry.key, entry.id, entry.version, entry.bundle, entry.isEntry));
            Assert.Equal(SOLNOTECLicensePaths.cBadKey, SOLNOTECLicenseFiles.fileKey("xyz"));
            // An empty id, an empty version and the bundle "unknown" are dropped, so the name is
            // just key and SKU.
            Assert.Equal("AB~SKU1", SOLNOTECLicenseFiles.entryName("SKU1", "ab", "", "", "unknown"));
            Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("SKU2", "x"))));
            Assert.False(SOLNOTECLicenseFiles.isFree(entry));
            Assert.False(SOLNOTECLicenseFiles.parse("plain").isEntry);
            Assert.Equal("SITE", SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.siteName("12")).sku);
            string bundleSku = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.bundleName("ENERGY", "34")).sku;
            Assert.Equal("ENERGY", SOLNOTECLicenseFiles.bundleOfSku(bundleSku));
            // A bundle that is not known gives an empty SKU.
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.bundleSku("OTHER"));
        }

        static string TemporaryRoot()
        {
            // The GUID keeps each call's folder apart, and setting the root variable steers every
            // later licence path there. ensureDirs creates the subfolders, such as licensables.
            string root = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(SOLNOTECFile.cRootSetting, root);
            SOLNOTECLicenseFiles.ensureDirs();
            return root;
        }

        [Fact]
        public void LicenceFoldersHoldWrittenEntriesUnderTheRoot()
        {
            string root = TemporaryRoot();
            Assert.True(Directory.Exists(Path.Combine(root, "licensables")));
            SOLNOTECLicenseFiles.writeFlag("licensables", SOLNOTECLicenseFiles.entryName("SKU1", "ab", "id", "1.2"));
            SOLNOTECLicenseFiles.writeFlag("licensables", SOLNOTECLicenseFiles.freeName("SKU2"));
            Assert.Equal(new[] { "SKU1", "SKU2" }, SOLNOTECLicenseFiles.list("licensables").Select(e => e.sku).OrderBy(s => s));
            // Flag files are named for the entry with ".txt" added.
            Assert.True(File.Exists(Path.Combine(root, "licensables", "AB~SKU1~id~1.2.txt")));

            Assert.False(SOLNOTECLicenseFiles.flagExists("free", "SKU3"));
            SOLNOTECLicenseFiles.writeFlag("free", "development");
            // A "development" flag in the free folder makes any SKU count as free, while
            // isDevelopment looks only at the debug folder.
            Assert.True(SOLNOTECLicenseFiles.flagExists("free", "SKU3"));
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECLicenseFiles.writeFlag("debug", "development");
            Assert.True(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECLicenseFiles.delete("debug", "development");
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());

            SOLNOTECLicenseFiles.clearFolder("licensables");
            Assert.Empty(SOLNOTECLicenseFiles.list("licensables"));
            Directory.Delete(root, true);
        }

        [Fact]
        public void EmbeddedYamlGivesVersionAndLicense()
        {
            // The driver assembly embeds YAML that gives version V1.0.0 and requires a licence.
            // The test assembly has none, so it gives null.
            Assert.Equal("V1.0.0", SOLNOTECLicenseFiles.driverVersion(typeof(SOLNOTECGoodWe).Assembly));
            Assert.True(SOLNOTECLicenseFiles.licenseRequired(typeof(SOLNOTECGoodWe).Assembly));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(SupportTests).Assembly));
        }

        [Fact]
        public void DebugSwitchFollowsItsFlagFile()
        {
            string root = TemporaryRoot();
            // Console.Out is captured to see what the switch prints, and the finally block
            // restores it even if the test fails.
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                using SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECGoodWe).Assembly, "GoodWe", false);
                debug.Start();
                debug.Log("before");
                SOLNOTECLicenseFiles.writeFlag("debug", "SOLNOTEC");
                // The switch picks up the flag file on its own, so the test waits up to 3 s for
                // each change.
                for (int i = 0; i < 30 && !debug.isOn; i++) Thread.Sleep(100);
                debug.Log("during");
                SOLNOTECLicenseFiles.delete("debug", "SOLNOTEC");
                for (int i = 0; i < 30 && debug.isOn; i++) Thread.Sleep(100);
                debug.Log("after");
            }
            finally { Console.SetOut(console); }
            // "before" and "after" are missing because the switch was off when they were logged.
            // The version lines mark each change, and carriage returns are stripped so Windows
            // line ends compare equal.
            Assert.Equal("GoodWe:V1.0.0 debug mode is on\nGoodWe:during\nGoodWe:V1.0.0 debug mode is off\n", output.ToString().Replace("\r", ""));
            Directory.Delete(root, true);
        }

        [Fact]
        public void HomeVersionComesFromTheControlSystemsAnswer()
        {
            // With no answer, the stub reports failure and an empty response, so no version is
            // known. With true as its third argument, atLeast still gives true.
            Environment.SetEnvironmentVariable("CONTROL_SYSTEM_ANSWER", null);
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
            // The version is read from the "OS Version:" line. It compares as 2.8001, which is at
            // least 2.8000 and below 3.0.
            Environment.SetEnvironmentVariable("CONTROL_SYSTEM_ANSWER", "Console\r\nCP4 OS Version: 2.8001.00019 (Dec 1 2026)\r\n");
            Assert.Equal("2.8001.00019", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 8000));
            Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
        }

        class Owner : ICPLLCOwner { }

        [Fact]
        public void InterlockListKeepsTheLastMode()
        {
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "mode");
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Eco");
            list.setMode("Away");
            // After two modes, the list keeps only the last one.
            Assert.Equal("Away", list.Current);
        }
    }
}
