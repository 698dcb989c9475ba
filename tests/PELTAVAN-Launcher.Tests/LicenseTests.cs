/*
 * Checks the licence code through its public entry points. LicenseStore parses and judges a
 * three-part signed envelope. SoundKey unwraps a 62-byte key blob with AES-GCM before grading it.
 * DeviceCode turns hardware codes into hashes, and LicenseKeeper decides whether a licence file
 * may be written or deleted. The helpers build inputs by hand: Envelope joins a header, a fixed
 * payload and a signature with dots, and Sk seals a key under the key SoundKey.WrapKey derives, so
 * each assertion can reach one chosen state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

// The rules under the licence jobs: the signed file, the sound key, the device code and the keeper.
public class LicenseTests
{
    /// <summary>
    /// M is a 64-character device hash, the length DeviceCode.M gives below. Every call in this
    /// file passes M and "none", so only the argument under test changes.
    /// </summary>
    private static readonly string M = new string('a', 64);
    /// <summary>
    /// X is a 32-byte SHA-256 digest used as the device secret. Sk wraps with it, so SoundKey.Check
    /// with X gets past the unwrap step while any other 32 bytes do not.
    /// </summary>
    private static readonly byte[] X = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("x"));

    /// <summary>
    /// Encodes an ASCII string as base64url through ReleaseManifest.ToB64Url, for building header
    /// and payload segments.
    /// </summary>
    private static string B64(string s) { return ReleaseManifest.ToB64Url(Encoding.ASCII.GetBytes(s)); }

    /// <summary>
    /// Builds header.payload.signature with typ uv-license+jws, alg ES256 and the given kid. The
    /// payload names lic L-1, the same id Sk binds, so a test controls only kid and the raw
    /// signature bytes.
    /// </summary>
    internal static string Envelope(string kid, byte[] sig)
    {
        return B64("{\"typ\":\"uv-license+jws\",\"alg\":\"ES256\",\"kid\":\"" + kid + "\"}") + "."
            + B64("{\"v\":1,\"product\":\"combine\",\"lic\":\"L-1\"}") + "." + ReleaseManifest.ToB64Url(sig);
    }

    // A sound key wrapped for this x, lic and device with real AES-GCM.
    private static string Sk(int kv, byte[] x)
    {
        // Blob layout as built here: byte 0 is 1, byte 1 is kv, bytes 2 to 13 are the GCM nonce,
        // and bytes 14 to 61 are 32 bytes of ciphertext plus a 16-byte tag, so 2 + 12 + 48 = 62.
        var blob = new byte[62];
        // Seeding Random with kv makes the blob deterministic, so Sk(7, X) yields the same bytes
        // on every call.
        new Random(kv).NextBytes(blob);
        blob[0] = 1; blob[1] = (byte)kv;
        // The additional data is the two header bytes followed by "|L-1|", M and "|none". GCM
        // authentication therefore fails at decryption if the version, kv, licence id, device hash
        // or last field differs.
        var aad = new List<byte> { blob[0], blob[1] };
        aad.AddRange(Encoding.UTF8.GetBytes("|L-1|" + M + "|none"));
        var nonce = new byte[12];
        Array.Copy(blob, 2, nonce, 0, 12);
        var gcm = new GcmBlockCipher(new AesEngine());
        // true selects encryption, and the 128-bit tag is what makes the sealed output 32 + 16 =
        // 48 bytes.
        gcm.Init(true, new AeadParameters(new KeyParameter(SoundKey.WrapKey(x, "L-1", M, "none")), 128, nonce, aad.ToArray()));
        var sealedKey = new byte[48];
        // ProcessBytes may emit only part of the output, so DoFinal writes the remainder and the
        // tag starting at offset n.
        int n = gcm.ProcessBytes(new byte[32], 0, 32, sealedKey, 0);
        gcm.DoFinal(sealedKey, n);
        Array.Copy(sealedKey, 0, blob, 14, 48);
        return ReleaseManifest.ToB64Url(blob);
    }

    [Fact]
    public void ParseRefusesWhatItCannotVerify()
    {
        // Null, two segments, four segments, and a well-formed envelope whose typ is jwt instead
        // of uv-license+jws all give Corrupt.
        Assert.Equal(LicenseState.Corrupt, LicenseStore.Parse(null).State);
        Assert.Equal(LicenseState.Corrupt, LicenseStore.Parse("a.b").State);
        Assert.Equal(LicenseState.Corrupt, LicenseStore.Parse("e30.e30.e30.e30").State);
        Assert.Equal(LicenseState.Corrupt, LicenseStore.Parse(B64("{\"typ\":\"jwt\",\"alg\":\"ES256\",\"kid\":\"k1\"}") + ".e30." + ReleaseManifest.ToB64Url(new byte[64])).State);
        // A header that parses but names an unknown kid gives UnknownKey rather than Corrupt, and
        // the parsed kid is still exposed.
        var unknown = LicenseStore.Parse(Envelope("zz", new byte[64]));
        Assert.Equal(LicenseState.UnknownKey, unknown.State);
        Assert.Equal("zz", unknown.Kid);
        // k1 is not a point on the curve; s1 is a real key that did not sign this.
        Assert.Equal(LicenseState.BadSignature, LicenseStore.Parse(Envelope("k1", new byte[64])).State);
        // Random(1) gives a fixed 64-byte signature. Judge also takes the device hash, the last
        // field, the secret and the current time, and a signature that does not verify under s1
        // ends in BadSignature.
        var sig = new byte[64];
        new Random(1).NextBytes(sig);
        Assert.Equal(LicenseState.BadSignature, LicenseStore.Judge(Envelope("s1", sig), M, "none", X, LicenseStore.NowUnix()).State);
        // Read of a licence file that is not in the directory Launcher.Temp returns gives Missing,
        // not Corrupt.
        Assert.Equal(LicenseState.Missing, LicenseStore.Read(Path.Combine(Launcher.Temp(), "combine.uvlicense"), M, "none", X, 0).State);
    }

    [Fact]
    public void SoundKeyCheckDecryptsBeforeItJudges()
    {
        // Sk(7, X) is sealed correctly for these arguments, so each check below changes one input.
        // Kv 7 unwraps but is unknown, giving UnknownKv, and kv 1 passes that step only to fail on
        // Kcv.
        string sk = Sk(7, X);
        Assert.Equal(SkState.Absent, SoundKey.Check(null, "L-1", M, "none", X));
        Assert.Equal(SkState.Bad, SoundKey.Check("abc", "L-1", M, "none", X));
        Assert.Equal(SkState.NoLic, SoundKey.Check(sk, "", M, "none", X));
        Assert.Equal(SkState.NoDevice, SoundKey.Check(sk, "L-1", M, "none", null));
        Assert.Equal(SkState.Unwrap, SoundKey.Check(sk, "L-1", M, "none", new byte[32]));
        Assert.Equal(SkState.UnknownKv, SoundKey.Check(sk, "L-1", M, "none", X));
        Assert.Equal(SkState.Kcv, SoundKey.Check(Sk(1, X), "L-1", M, "none", X));
        // Fails and Usable are separate predicates: Kcv counts as a failure, and UnknownKv is at
        // least not usable.
        Assert.True(SoundKey.Fails(SkState.Kcv));
        Assert.False(SoundKey.Usable(SkState.UnknownKv));
    }

    [Fact]
    public void DeviceCodeNormalizesAndHashes()
    {
        // Norm drops braces, dashes and spaces and lowercases hex. An all-zero code, an all-F code
        // or any non-hex character gives an empty string.
        Assert.Equal("abcd00ff", DeviceCode.Norm("{AB-CD 00-FF}"));
        Assert.Equal("", DeviceCode.Norm("0000-0000"));
        Assert.Equal("", DeviceCode.Norm("FFFF-ffff"));
        Assert.Equal("", DeviceCode.Norm("12g4"));
        // M of an empty input is empty, while B maps an all-zero code to "none", the value passed
        // as the last argument throughout this file.
        Assert.Equal("", DeviceCode.M(""));
        Assert.Equal("none", DeviceCode.B("00000000-0000"));
        // M normalizes before hashing, so {12-34} and 1234 match. M and B differ for the same
        // code, and M is 64 characters long, the length of a hex SHA-256 digest.
        Assert.Equal(DeviceCode.M("{12-34}"), DeviceCode.M("1234"));
        Assert.NotEqual(DeviceCode.M("1234"), DeviceCode.B("1234"));
        Assert.Equal(64, DeviceCode.M("1234").Length);
    }

    [Fact]
    public void KeeperWritesOnlyWhatItCanVerify()
    {
        // The profile option makes this a QA environment whose licence directory sits under the
        // profile, so the keeper may act there.
        string profile = Launcher.Temp();
        var env = new LauncherEnvironment(new Dictionary<string, string> { { "profile", profile } }, profile);
        var keeper = new LicenseKeeper(env, M, "none", X, null);
        // Apply returns a status string: null gives none, unparseable text gives rejected:corrupt
        // and an unknown kid gives rejected:key.
        Assert.Equal("none", keeper.Apply(null, false));
        Assert.Equal("rejected:corrupt", keeper.Apply("garbage", false));
        Assert.Equal("rejected:key", keeper.Apply(Envelope("zz", new byte[64]), false));
        // With no file present DeleteIfSame reports absent. After kept is written with a trailing
        // newline, Apply of kept reports same, so that newline is ignored, and DeleteIfSame for
        // L-1 reports different and leaves the file in place.
        Assert.Equal("absent", keeper.DeleteIfSame("L-1", false));
        Directory.CreateDirectory(env.LicenseDirectory);
        File.WriteAllText(keeper.LicensePath(), "kept\n");
        Assert.Equal("same", keeper.Apply("kept", false));
        Assert.Equal("different", keeper.DeleteIfSame("L-1", false));
        Assert.True(File.Exists(keeper.LicensePath()));

        // Without a profile option the environment is not QA, and with false passed, neither Apply
        // nor DeleteIfSame is allowed, matching LicenseWriteAllowed(false) on a real environment.
        var real = new LicenseKeeper(new LauncherEnvironment(new Dictionary<string, string>(), profile), M, "none", X, null);
        Assert.Equal("not-allowed", real.Apply("kept", false));
        Assert.Equal("not-allowed", real.DeleteIfSame("L-1", false));
    }
}
