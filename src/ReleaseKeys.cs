
/// <summary>
/// Holds a build flag and three 128-character hex constants, and turns such a string into 64 raw
/// bytes.
/// </summary>
internal static class ReleaseKeys {
    internal const bool Live = true;
    internal const string S1 = "7dae8fa05323eb69951adf197524cf6e44c32ef6897acc61670135e72309f406bc6637b2c128e23699495435fcf2d11060afae69ae82806def8f939bc8a7943b";
    internal const string K2 = "8d4d0ca152615c94b2a6b7025ac5f2f6cde6908aaf4dd9ced57ea3c525290bd6e76186764fca9043df8b4da354d8c51e3b654bd3de2d0ca8d57ab8002cfb781a";
    internal const string R1 = "f9d4e3a652bf2f22d69c572ec778804d7cee640e646ebf85b013970933a87e5ca7d8bf955bcdb97394586902e53e12b6c6d096449f10e10d79d793da290a527e";
    internal static byte[] Point(string hex) {
        // Null or any length other than 128 returns null instead of a partial array.
        if (hex == null || hex.Length != 128) return null;
        byte[] b = new byte[64];
        // Byte i is parsed from the pair at offset i*2, and the first bad pair makes the whole
        // result null.
        for (int i = 0; i < 64; i++) if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out b[i])) return null;
        return b;
    }
}
