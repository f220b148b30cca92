/*
 * Tests for DotNETFramework that write .NET setup values into the machine registry and check the
 * version strings and minimum-version answers that come back. Each test builds only the keys it
 * needs through SetValues. Dispose removes the whole setup tree afterwards, so no test sees
 * another test's keys.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace SolleVo.Utility.DotNETFramework.Tests
{
    // All tests share the machine registry (Mono's MONO_REGISTRY_PATH folder), so they
    // stay in this one class, which xunit runs one test at a time.
    public class DotNETFrameworkTests : IDisposable
    {
        private const string csSetupKey = @"SOFTWARE\Microsoft\NET Framework Setup";
        private const string csNDPKey = csSetupKey + @"\NDP";

        public void Dispose()
        {
            // xunit disposes the instance after each test. Passing false means a test that wrote
            // nothing does not fail when the key is missing.
            Registry.LocalMachine.DeleteSubKeyTree(csSetupKey, false);
        }

        /// <summary>
        /// Arguments alternate as name, value, name, value, so an odd count throws at i + 1.
        /// SetValue picks DWORD for int values and string for string values.
        /// </summary>
        private static void SetValues(string sSubKey, params object[] oNamesAndValues)
        {
            using (RegistryKey oKey = Registry.LocalMachine.CreateSubKey(csNDPKey + @"\" + sSubKey))
            {
                for (int i = 0; i < oNamesAndValues.Length; i += 2)
                {
                    oKey.SetValue((string)oNamesAndValues[i], oNamesAndValues[i + 1]);
                }
            }
        }

        [Fact]
        public void GetInstalledVersion_ReadsRelease()
        {
            SetValues(@"v4\Full", "Release", 528040);
            Assert.Equal("4.8", DotNETFramework.GetInstalledVersion());
        }

        [Fact]
        public void MeetsVersion_ComparesWithInstalled()
        {
            SetValues(@"v4\Full", "Release", 528040);
            Assert.True(DotNETFramework.MeetsVersion("4.7.2"));
            Assert.False(DotNETFramework.MeetsVersion("4.8.1"));
        }

        [Theory]
        [InlineData(528039, "4.7.2")]
        [InlineData(528049, "4.8")]
        [InlineData(528050, "4.8 or later (528050)")]
        public void GetInstalledVersion_ReleaseThresholds(int iRelease, string sExpected)
        {
            // The expected strings mark the boundaries: 528039 gives 4.7.2, 528049 gives 4.8, and
            // 528050 is shown as "4.8 or later" with the raw number.
            SetValues(@"v4\Full", "Release", iRelease);
            Assert.Equal(sExpected, DotNETFramework.GetInstalledVersion());
        }

        [Fact]
        public void MeetsVersion_EqualAndOrLaterOnBothSides()
        {
            SetValues(@"v4\Full", "Release", 528372);
            Assert.True(DotNETFramework.MeetsVersion("4.8"));
            // A minimum with the "or later" suffix is compared like the bare version.
            Assert.True(DotNETFramework.MeetsVersion("4.8 or later"));
        }

        [Theory]
        [InlineData("4.x")]
        [InlineData("4..8")]
        [InlineData("1.2.3.4.5")]
        public void MeetsVersion_MalformedMinimumThrows(string sMinVersion)
        {
            SetValues(@"v4\Full", "Release", 528040);
            Assert.Throws<DotNETVersionException>(() => DotNETFramework.MeetsVersion(sMinVersion));
        }

        [Fact]
        public void GetInstalledVersion_FallsBackToOlderKeys()
        {
            // A v4\Full Release value is present, yet the test expects the v3.5 Version string to
            // be reported.
            SetValues(@"v4\Full", "Release", 378388);
            SetValues("v3.5", "Install", 1, "Version", "3.5.30729.4926");
            Assert.Equal("3.5.30729.4926", DotNETFramework.GetInstalledVersion());
        }

        [Fact]
        public void GetInstalledVersion_ReadsNestedVersionKey()
        {
            // Here there is no Release value, only a Version under a nested v4 subkey.
            SetValues(@"v4\Client", "Install", 1, "Version", "4.0.30319");
            Assert.Equal("4.0.30319", DotNETFramework.GetInstalledVersion());
        }

        [Fact]
        public void GetInstalledVersion_NothingInstalledThrows()
        {
            var oException = Assert.Throws<DotNETVersionException>(() => DotNETFramework.GetInstalledVersion());
            Assert.Equal("No version of .NET detected.", oException.Message);
        }

        [Fact]
        public void GetInstalledVersion_IgnoresKeysNotStartingWithV()
        {
            // Install and Version are set on this key, but its name does not start with "v", so no
            // version should be found.
            SetValues("CDF", "Install", 1, "Version", "4.0.0.0");
            Assert.Throws<DotNETVersionException>(() => DotNETFramework.GetInstalledVersion());
        }
    }
}
