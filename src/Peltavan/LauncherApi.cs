/*
 * Launcher-side helpers: detecting a newer launcher from a setup file name, preparing HTTPS
 * networking, reading the clock, and choosing between the HTTP and mock API implementations.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Peltavan
{
    internal static class LauncherApi
    {
        internal const string Version = "1.0.0";
        internal const bool Live = true;

        // Returns the version in a setup file name when it is newer than this launcher.
        // Exactly one x.y.z occurrence is accepted; anything else is ambiguous.
        internal static string NewerLauncherVersion(string setupFile)
        {
            // Both strings must yield exactly one version, and the first differing component
            // decides. For example, a setup file named "Setup-1.2.0.exe" gives "1.2.0" because 2 >
            // 0, while "0.9.9" or an equal version gives null.
            int[] offered = VersionIn(setupFile), ours = VersionIn(Version);
            if (offered == null || ours == null) return null;
            for (int i = 0; i < 3; i++)
                if (offered[i] != ours[i])
                    return offered[i] > ours[i] ? (offered[0] + "." + offered[1] + "." + offered[2]) : null;
            return null;
        }

        private static int[] VersionIn(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 100) return null;
            MatchCollection m = Regex.Matches(text, @"(?<![0-9.])([0-9]{1,4})\.([0-9]{1,4})\.([0-9]{1,4})(?![0-9]|\.[0-9])");
            if (m.Count != 1) return null;
            return new[] { int.Parse(m[0].Groups[1].Value, CultureInfo.InvariantCulture),
                           int.Parse(m[0].Groups[2].Value, CultureInfo.InvariantCulture),
                           int.Parse(m[0].Groups[3].Value, CultureInfo.InvariantCulture) };
        }

        internal static string NormalKind { get { return "http"; } }

        // TLS 1.2, and the system proxy with the user's default credentials.
        internal static void UseModernTls()
        {
            // Assigns TLS 1.2 alone, replacing any other enabled protocol. Failures while setting
            // proxy credentials are ignored.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                IWebProxy proxy = WebRequest.DefaultWebProxy;
                if (proxy != null) proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            catch (Exception) { }
        }

        internal static long Now()
        {
            return (long)LicenseStore.NowUnix();
        }

        internal static ILauncherApi Create(string kind, LauncherEnvironment env, string releasesFile, string mockLicense, string thisM, Func<string> installedPluginSha)
        {
            // Only the kind "http" builds HttpApi, which receives just env. Any other value,
            // including null, builds MockApi from the mock scenario, the data directory and the
            // remaining arguments.
            return kind == NormalKind
                ? (ILauncherApi)new HttpApi(env)
                : new MockApi(env.MockScenario, env.DataDirectory, releasesFile, mockLicense, thisM, installedPluginSha);
        }
    }
}
