// Stand-in backend, not the real service: the client's body encodings, spoken from the server
// side. AES-CBC for the new, synth, gray-control and AI-chat endpoints (key and IV derived from
// the command code, app id and timestamp), DES-ECB for the legacy, works-legacy and ssl-biz ones.
using System.Security.Cryptography;
using System.Text;

static class StubCrypto
{
    public static string AesKey(int c, string appId, long t)
    {
        var source = $"{c}{appId}{t}";
        return source.Length < 32 ? source.PadRight(32, '0') : source[..32];
    }

    public static string AesIv(int c, string appId, long t) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{t}{c}{appId}"))).ToLowerInvariant()[..16];

    public static string AesDecrypt(string cipher, int c, string appId, long t)
    {
        using var aes = CreateAes(c, appId, t);
        var input = Convert.FromBase64String(cipher);
        return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(input, 0, input.Length));
    }

    public static string AesEncrypt(string plain, int c, string appId, long t)
    {
        using var aes = CreateAes(c, appId, t);
        var input = Encoding.UTF8.GetBytes(plain);
        return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(input, 0, input.Length));
    }

    public static string LegacyKey(int c, string deviceId)
    {
        var d = deviceId.PadRight(16, '0');
        return $"{c}{d[3]}{d[7]}{d[11]}{d[15]}";
    }

    public static string DesDecrypt(string cipher, string key)
    {
        using var des = CreateDes(key);
        var input = Convert.FromBase64String(cipher);
        return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(input, 0, input.Length));
    }

    public static string DesEncrypt(string plain, string key)
    {
        using var des = CreateDes(key);
        var input = Encoding.UTF8.GetBytes(plain);
        return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(input, 0, input.Length));
    }

    private static Aes CreateAes(int c, string appId, long t)
    {
        var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = Encoding.UTF8.GetBytes(AesKey(c, appId, t));
        aes.IV = Encoding.UTF8.GetBytes(AesIv(c, appId, t));
        return aes;
    }

    private static DES CreateDes(string keyText)
    {
        var key = new byte[8];
        var bytes = Encoding.UTF8.GetBytes(keyText);
        Array.Copy(bytes, key, Math.Min(8, bytes.Length));
        var des = DES.Create();
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.PKCS7;
        des.Key = key;
        return des;
    }
}
