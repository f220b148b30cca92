using System;
using System.Linq;
using Microsoft.Win32;
using System.IO;

namespace SolleVo.Utility.DotNETFramework
{
    public static class DotNETFramework
    {
        #region Constants

        /// <summary>
        /// Path to the .NET 4.5+ registry key. NOTE: This key is found
        /// under the 32-bit node of the registry, which is normally hidden
        /// on a 64-bit machine.
        /// </summary>
        private const string csDotNet45PlusKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        /// <summary>
        /// Path to the .NET 1-4.5 registry key. NOTE: This key is found
        /// under the 32-bit node of the registry, which is normally hidden
        /// on a 64-bit machine.
        /// </summary>
        private const string csDotNet1To4Key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        /// <summary>
        /// The suffux that can appear at the end of a version number
        /// to indicate that the version can be any version up from the
        /// stated version.
        /// </summary>
        private const string csOrLaterString = " or later";

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the version of .NET that is excalty installed based on the
        /// registry. The version will be returned as 4 integer values seperated
        /// by decimals (e.g. "1.0.3705.0").
        /// </summary>
        /// <returns></returns>
        public static string GetInstalledVersion()
        {

            string sVersion;

            // try to find version in .NET 4.5 registry path
            sVersion = DotNet45Plus();

            // try to find version in pre-.NET 4.5 registry path
            if (String.IsNullOrEmpty(sVersion))
            {
                // This is reached only when the 4.5+ key yields no version.
                sVersion = DotNet1To4();
            }

            // If there still was no version identified, throw an error.
            // The assumption should be that this code is not running on
            // a system that has .NET installed.
            if (String.IsNullOrEmpty(sVersion))
            {
                // Callers, including MeetsVersion, get this exception instead of an empty string.
                throw new DotNETVersionException("No version of .NET detected.");
            }

            return sVersion;
        }

        /// <summary>
        /// Identifies whether or not the installed version of .NET
        /// meets of exceeds the specified version. sMinVersion
        /// may contain the phrase " or later"
        /// </summary>
        /// <param name="sMinVersion"></param>
        /// <returns></returns>
        public static bool MeetsVersion(string sMinVersion)
        {
            string sInstalledVersion = GetInstalledVersion();

            // trim out the "or later" string for processing.
            if (sInstalledVersion.IndexOf(DotNETFramework.csOrLaterString) > -1)
            {
                // Cutting at " or later" also drops the "(release)" text that follows it, so "4.8
                // or later (528372)" becomes "4.8".
                sInstalledVersion = sInstalledVersion.Substring(0, sInstalledVersion.IndexOf(DotNETFramework.csOrLaterString));
            }
            // sMinVersion must not be null.
            if (sMinVersion.IndexOf(DotNETFramework.csOrLaterString) > -1)
            {
                sMinVersion = sMinVersion.Substring(0, sMinVersion.IndexOf(DotNETFramework.csOrLaterString));
            }

            // fill in version numbers to make sure that the version
            // contains 4 integer components.
            sInstalledVersion = FillVersionParts(sInstalledVersion);
            sMinVersion = FillVersionParts(sMinVersion);

            // convert the versions to version objects and compare.
            Version oVersion = new Version(sInstalledVersion);
            Version minVersion = new Version(sMinVersion);
            // An installed version equal to the minimum counts as meeting it.
            if (oVersion.CompareTo(minVersion) >= 0)
            {
                return true;
            }

            return false;
        }

        // Identifies whether or not the test string is an integer. Integers
        // can have a negative sign, but no decimal or comma separators.
        private static bool IsInteger(string sTest)
        {
            // A lone "-" is left as is, so it fails the digit check.
            if (sTest.StartsWith("-") && sTest.Length > 1)
            {
                // if the first character is a dash, trim the first
                // character out and test the remainder.
                sTest = sTest.Substring(1, sTest.Length - 1);
            }

            foreach (char c in sTest)
            {
                if ( Char.IsNumber(c) == false )
                {
                    // no characters that are not numbers should
                    // be passed in.
                    return false;
                }
            }

            // An empty string passes the loop without any checks, so it is rejected here.
            if (sTest.Length == 0)
            {
                // cannot pass in a blank integer
                return false;
            }

            return true;
        }

        // Fills in a .NET version number with zeros to make sure
        // that it has 4 integer components.
        private static string FillVersionParts(string sVersion)
        {
            // An empty string or a doubled dot yields an empty part, which fails IsInteger and
            // throws below.
            String[] sParts = sVersion.Split('.');
            // If the version is invalid return an error
            if (sParts.Length > 4 || sParts.Any( (x) => !IsInteger(x) ))
            {
                throw new DotNETVersionException(".NET version must contain 4 or fewer integer components and may optionally end in \" or later\".");
            }

            // If the version is the exact number of components as expected
            // return it unchanged.
            if (sParts.Length == 4)
            {
                // An input that already has four parts is returned as it was given.
                return sVersion;
            }

            // Create a new array of zeros that contains the expected 4
            // components.            
            string[] sNewParts = new string[4];
            for (int i = 0; i < 4; i++)
            {
                if (i < sParts.Length)
                {
                    sNewParts[i] = sParts[i];
                }
                else
                {
                    sNewParts[i] = "0";
                }
            }

            return String.Join(".", sNewParts);
        }

        // Gets the version of .NET that is exactly installed based
        // on the version 1 through 4 key in the registry.
        private static string DotNet1To4()
        {
            using (RegistryKey oMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey oNDP = oMachine.OpenSubKey(DotNETFramework.csDotNet1To4Key))
            {
                if (oNDP == null)
                {
                    return "";
                }
                string sTestValue = "";
                string sInstallValue = "";
                string[] oSubKeys = oNDP.GetSubKeyNames();
                // Names are walked from last to first, and the first key with Install equal to "1"
                // decides the result.
                for (int i = oSubKeys.Length - 1; i >= 0; i--)
                {
                    // Only subkeys whose names start with "v" are treated as version keys.
                    if (oSubKeys[i].StartsWith("v"))
                    {
                        using (RegistryKey oSubKey = oNDP.OpenSubKey(oSubKeys[i]))
                        {
                            // Defaulting to "" means a missing value gives an empty string instead
                            // of null, so ToString cannot fail.
                            sInstallValue = oSubKey.GetValue("Install", "").ToString();
                            sTestValue = oSubKey.GetValue("Version", "").ToString();
                            // With no Install value on the version key itself, the child keys are
                            // checked in turn.
                            if (String.IsNullOrEmpty(sInstallValue))
                            {
                                // if no value was found in the newer key style, look in the 
                                // nested keys
                                foreach (string subKeyName in oSubKey.GetSubKeyNames())
                                {
                                    using (RegistryKey oChildKey = oSubKey.OpenSubKey(subKeyName))
                                    {
                                        sInstallValue = oChildKey.GetValue("Install", "").ToString();
                                        sTestValue = oChildKey.GetValue("Version", "").ToString();
                                        if ( sInstallValue.Equals("1"))
                                        {
                                            return sTestValue;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if ( sInstallValue.Equals("1") )
                                {
                                    return sTestValue;
                                }
                            }
                        }
                    }
                }
                // An empty result tells GetInstalledVersion that no version was found.
                return String.Empty;
            }
        }

        // Gets the version of .NET that is exactly installed based
        // on the .NET 4.5 (and later) key in the registry.
        private static string DotNet45Plus()
        {
            // Open the 32-bit view explicitly so the key is found under the 32-bit node even when
            // this runs as a 64-bit process on a 64-bit machine.
            using (RegistryKey oMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey oNDP = oMachine.OpenSubKey(DotNETFramework.csDotNet45PlusKey, false))
            {
                // No key or no Release value returns empty, which makes GetInstalledVersion fall
                // back to the older key layout.
                if (oNDP == null || oNDP.GetValue("Release") == null)
                {
                    return "";
                }

                // found based on this forum.
                // cf. https://stackoverflow.com/questions/1146059/programmatically-write-detect-net-framework-version-3-4
                int releaseKey = (int)oNDP.GetValue("Release");
                // Thresholds are tested highest first, so the first match wins. Above the top
                // value the result keeps " or later" plus the raw release number, e.g. "4.8 or
                // later (528372)".
                if (releaseKey > 528049)
                    return "4.8 or later (" + releaseKey.ToString() + ")";
                if (releaseKey >= 528040)
                    return "4.8";
                if (releaseKey >= 461808)
                    return "4.7.2";
                if (releaseKey >= 461308)
                    return "4.7.1";
                if (releaseKey >= 460798)
                    return "4.7";
                if (releaseKey >= 394802)
                    return "4.6.2";
                if (releaseKey >= 394254)
                    return "4.6.1";
                if (releaseKey >= 393295)
                    return "4.6";
                if (releaseKey >= 379893)
                    return "4.5.2";
                if (releaseKey >= 378675)
                    return "4.5.1";
                if (releaseKey >= 378389)
                    return "4.5";

                // A release below every threshold returns empty, which also triggers the fallback.
                return "";
            }
        }

        #endregion
    }

    /// <summary>
    /// This exception is raised when an invalid version number is passed into the
    /// DotNETFramework class. It is also raised when there is a physical problem with
    /// accessing the version of the .NET framework.
    /// </summary>
    public class DotNETVersionException : Exception
    {
        //
        // For guidelines regarding the creation of new exception types, see
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconerrorraisinghandlingguidelines.asp
        // and
        //    http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dncscol/html/csharp07192001.asp
        //

        public DotNETVersionException()
        {
        }

        public DotNETVersionException(string message)
            : base(message)
        {
        }

        public DotNETVersionException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
