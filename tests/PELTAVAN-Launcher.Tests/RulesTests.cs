/*
 * Covers the smaller rules the launcher runs on. RefreshState records refresh outcomes, throttles
 * notices and round-trips through a file in the data directory. LauncherEnvironment turns options
 * into paths, a registry subkey, an API base and a creator ref, and Versions and LauncherApi
 * compare dotted versions. ReleaseManifest parses a signed release list, and SecretFile keeps one
 * string in a protected file keyed by a third string. Qa and Manifest build the inputs, and every
 * test that touches files takes its directory from Launcher.Temp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// The rules under the refresh and the window: the ledger, the environment, versions and the release list.
public class RulesTests
{
    /// <summary>
    /// Builds an environment with profile set, which makes it a QA run, then adds the rest as
    /// name/value pairs. A trailing name with no value is ignored because the loop needs i + 1 in
    /// range.
    /// </summary>
    private static LauncherEnvironment Qa(string profile, params string[] pairs)
    {
        var options = new Dictionary<string, string> { { "profile", profile } };
        for (int i = 0; i + 1 < pairs.Length; i += 2) options[pairs[i]] = pairs[i + 1];
        return new LauncherEnvironment(options, profile);
    }

    [Fact]
    public void RefreshStateCountsFailuresAndThrottlesNotices()
    {
        // Times are Unix seconds, and now is day 10 so that now minus three days stays positive.
        long now = 10 * 86400;
        var s = new RefreshState();
        // One failure noted three days before now does not yet set the two-day flag, while a
        // second failure noted one day before now does.
        s.Note(ApiResult.Fail("offline", "", 0), null, "task", now - 3 * 86400);
        Assert.False(s.TwoDaysWithoutServer(now));
        s.Note(ApiResult.Fail("offline", "", 0), null, "task", now - 86400);
        Assert.Equal(2, s.Failures);
        Assert.Equal("offline", s.LastStatus);
        Assert.True(s.TwoDaysWithoutServer(now));
        // A success resets Failures to 0 and records now as LastSuccess. With the server time
        // given as now - 100, LastSkew is now - (now - 100) = 100.
        s.Note(ApiResult.Success(new Dictionary<string, object>(), now - 100), "ok", "window", now);
        Assert.Equal(0, s.Failures);
        Assert.Equal(now, s.LastSuccess);
        Assert.Equal(100, s.LastSkew);
        // One day after that success, the two-day flag is off again.
        Assert.False(s.TwoDaysWithoutServer(now + 86400));

        // MayNotify(kind, time, interval) is true before any notice. After Notify at now it is
        // false ten seconds later, false with an interval of 0 even two days later, and true once
        // 86400 seconds have passed.
        Assert.True(s.MayNotify("clock", now, 86400));
        s.Notify("clock", now);
        Assert.False(s.MayNotify("clock", now + 10, 86400));
        Assert.False(s.MayNotify("clock", now + 2 * 86400, 0));
        Assert.True(s.MayNotify("clock", now + 86400, 86400));

        string profile = Launcher.Temp();
        var env = Qa(profile);
        Directory.CreateDirectory(env.DataDirectory);
        // A damaged state file loads as a state with no failures instead of throwing, and a Save
        // followed by a Load keeps LastSuccess.
        File.WriteAllText(Path.Combine(env.DataDirectory, RefreshState.FileName), "{ damaged");
        Assert.Equal(0, RefreshState.Load(env).Failures);
        s.Save(env);
        Assert.Equal(now, RefreshState.Load(env).LastSuccess);
    }

    [Fact]
    public void EnvironmentKeepsQaRunsInsideTheProfile()
    {
        string profile = Launcher.Temp();
        // In a QA run, registry-subkey and api-base are honoured and the licence directory moves
        // under the profile. A subkey equal to the real launcher key is dropped to null.
        var qa = Qa(profile, "registry-subkey", @"Software\PELTAVAN\QA\t1", "api-base", "http://127.0.0.1:9");
        Assert.True(qa.Qa);
        Assert.Equal(Path.Combine(profile, "License"), qa.LicenseDirectory);
        Assert.Equal(@"Software\PELTAVAN\QA\t1", qa.RegistrySubkey);
        Assert.Equal("http://127.0.0.1:9", qa.ApiBase);
        Assert.Null(Qa(profile, "registry-subkey", @"Software\PELTAVAN\Launcher").RegistrySubkey);
        Assert.True(qa.LicenseWriteAllowed(false));

        // Without profile, api-base is ignored, the subkey falls back to RealRegistrySubkey, and
        // licence writes need true as the argument.
        var real = new LauncherEnvironment(new Dictionary<string, string> { { "api-base", "http://127.0.0.1:9" } }, profile);
        Assert.False(real.Qa);
        Assert.Null(real.ApiBase);
        Assert.Equal(LauncherEnvironment.RealRegistrySubkey, real.RegistrySubkey);
        Assert.False(real.LicenseWriteAllowed(false));
        Assert.True(real.LicenseWriteAllowed(true));

        // Two setups are refused with a reason: mock without a profile, and a profile equal to the
        // parent of the real licence directory.
        Assert.NotNull(new LauncherEnvironment(new Dictionary<string, string> { { "mock", "demo" } }, profile).RefusedReason);
        string peltavan = Path.GetDirectoryName(LauncherEnvironment.RealLicenseDirectory());
        Assert.NotNull(Qa(peltavan).RefusedReason);
    }

    [Fact]
    public void CreatorRefComesFromOurOwnLinksAndIsClaimedOnce()
    {
        // RefFromText takes ref= from a query or _ref- from a file name and uppercases it. URLs
        // count only on the launcher's own host and its www form. A local path also counts, and a
        // suffix such as (2) after the code is dropped.
        Assert.Equal("ABC", LauncherEnvironment.RefFromText("https://peltavan.com/get?ref=abc"));
        Assert.Equal("NORD1", LauncherEnvironment.RefFromText("https://www.peltavan.com/files/PELTAVAN_ref-Nord1.zip"));
        Assert.Null(LauncherEnvironment.RefFromText("https://peltavan.example/get?ref=abc"));
        Assert.Equal("NORD1", LauncherEnvironment.RefFromText(@"C:\Downloads\PELTAVAN-Launcher_ref-Nord1 (2).exe"));
        Assert.Null(LauncherEnvironment.RefFromText(@"C:\Downloads\PELTAVAN-Launcher.exe"));

        string profile = Launcher.Temp();
        // The first environment reports argument as the source and claims NORD for the given
        // executable path. A second environment on the same profile gets null, because the first
        // claim persists in that profile.
        var first = Qa(profile, "ref", "nord");
        Assert.Equal("argument", first.CreatorRefSource);
        Assert.Equal("NORD", first.ClaimCreatorRef("/opt/a.exe"));
        Assert.Equal("NORD", first.ActiveCreatorRef);
        var second = Qa(profile, "ref", "nord");
        Assert.Null(second.ClaimCreatorRef("/opt/a.exe"));
        Assert.Null(second.ActiveCreatorRef);
        // A ref made only of punctuation gives a null CreatorRef.
        Assert.Null(Qa(profile, "ref", "!!").CreatorRef);
    }

    [Fact]
    public void VersionsCompareNumericallyWithPreReleasesBelow()
    {
        // Parts compare as numbers, so 1.10 is above 1.9. A pre-release ranks below its release,
        // and null ranks below any version.
        Assert.True(Versions.Compare("1.10", "1.9") > 0);
        Assert.True(Versions.Compare("1.0.0-beta", "1.0.0") < 0);
        Assert.Equal(0, Versions.Compare("1.0", "1.0"));
        Assert.True(Versions.Compare(null, "1.0") < 0);
        // NewerLauncherVersion reads the version from a setup file name and returns it only when
        // it is newer, so the running version is at least 1.0.0 and below 1.0.1. A name of another
        // pattern gives null.
        Assert.Equal("1.0.1", LauncherApi.NewerLauncherVersion("PELTAVAN-Launcher-Setup-1.0.1.exe"));
        Assert.Null(LauncherApi.NewerLauncherVersion("PELTAVAN-Launcher-Setup-1.0.0.exe"));
        Assert.Null(LauncherApi.NewerLauncherVersion("PELTAVAN-Launcher-Setup-0.9.9.exe"));
        Assert.Null(LauncherApi.NewerLauncherVersion("Setup-1.0.1-to-1.0.2.exe"));
    }

    /// <summary>
    /// Builds a releases envelope with typ uv-releases+jws and a blank 64-byte signature, so Parse
    /// reaches the payload while only the kid decides the reason it reports.
    /// </summary>
    private static string Manifest(string kid, string payload)
    {
        return ReleaseManifest.ToB64Url(Encoding.UTF8.GetBytes("{\"typ\":\"uv-releases+jws\",\"alg\":\"ES256\",\"kid\":\"" + kid + "\"}"))
            + "." + ReleaseManifest.ToB64Url(Encoding.UTF8.GetBytes(payload)) + "." + ReleaseManifest.ToB64Url(new byte[64]);
    }

    [Fact]
    public void ReleaseManifestParsesAndPicksTheLatestComplete()
    {
        // The V, F and S placeholders are replaced for each release: 0.6.9 and 0.6.10 get plain
        // .exe names and size 10, and 0.7.0 gets a ../ path and size 0.
        string sha = new string('b', 64);
        string release = "{\"version\":\"V\",\"plugin_sha256\":\"" + sha + "\",\"installer\":{\"file\":\"F\",\"sha256\":\"" + sha + "\",\"size\":S}}";
        string payload = "{\"min_plugin_version\":\"0.6.0\",\"releases\":["
            + release.Replace("V", "0.6.9").Replace("F", "a.exe").Replace("S", "10") + ","
            + release.Replace("V", "0.6.10").Replace("F", "b.exe").Replace("S", "10") + ","
            + release.Replace("V", "0.7.0").Replace("F", "../c.exe").Replace("S", "0") + "]}";
        // With kid demo the list is parsed but left unverified. The 0.7.0 entry is kept with a
        // null installer file, so Latest skips it and returns 0.6.10, which also ranks above 0.6.9
        // numerically.
        var m = ReleaseManifest.Parse(Manifest("demo", payload));
        Assert.True(m.Parsed);
        Assert.False(m.Verified);
        Assert.StartsWith("unverified", m.Reason);
        Assert.Equal("0.6.0", m.MinPluginVersion);
        Assert.Equal(3, m.Releases.Count);
        Assert.Null(m.Releases[2].InstallerFile);
        Assert.Equal("0.6.10", m.Latest().Version);
        Assert.Equal("0.6.9", m.ByVersion("0.6.9").Version);

        // A known kid with a failing signature gives signature, a two-part string gives format,
        // and a header outside the base64url alphabet leaves Parsed false.
        Assert.Equal("signature", ReleaseManifest.Parse(Manifest("r1", payload)).Reason);
        Assert.Equal("format", ReleaseManifest.Parse("a.b").Reason);
        Assert.False(ReleaseManifest.Parse("!!.e30.e30").Parsed);
        // SafeFile accepts a plain .exe name and refuses a leading .., another extension, or a
        // space.
        Assert.True(ReleaseManifest.SafeFile("PELTAVAN-COMBINE-Setup-0.6.68.exe"));
        Assert.False(ReleaseManifest.SafeFile("..x.exe"));
        Assert.False(ReleaseManifest.SafeFile("setup.msi"));
        Assert.False(ReleaseManifest.SafeFile("a b.exe"));
    }

    [Fact]
    public void SecretFileRoundTripsAndForgetsWhatItCannotRead()
    {
        string dir = Launcher.Temp();
        // A saved value reads back only with the same third argument, and e2 reads as empty.
        // Saving an empty string deletes the file, and unreadable content reads as empty instead
        // of throwing.
        Assert.True(new SecretFile(dir, "s.dpapi", "e1").Save("token"));
        Assert.Equal("token", new SecretFile(dir, "s.dpapi", "e1").Value);
        Assert.Equal("", new SecretFile(dir, "s.dpapi", "e2").Value);
        Assert.True(new SecretFile(dir, "s.dpapi", "e1").Save(""));
        Assert.False(File.Exists(Path.Combine(dir, "s.dpapi")));
        File.WriteAllText(Path.Combine(dir, "s.dpapi"), "junk");
        Assert.Equal("", new SecretFile(dir, "s.dpapi", "e1").Value);
        // A null directory makes Save return false.
        Assert.False(new SecretFile(null, "s.dpapi", "e1").Save("x"));
        // A save that cannot take the target's place leaves no temporary file behind.
        Directory.CreateDirectory(Path.Combine(dir, "d.dpapi"));
        // d.dpapi is a directory, so the saved file cannot replace it and Save reports false.
        Assert.False(new SecretFile(dir, "d.dpapi", "e1").Save("x"));
        Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
    }
}
