using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace SroRemote.Security;

/// <summary>The pack file's cipher: Blowfish (ECB) over little-endian 32-bit halves, keyed by the
/// client's pack key mixed with a fixed base key.</summary>
public sealed class Pk2Cipher
{
    /// <summary>The base key every client mixes its pack key with (XOR, byte by byte).</summary>
    private static readonly byte[] BaseKey = { 0x03, 0xF8, 0xE4, 0x44, 0x88, 0x99, 0x3F, 0x64, 0xFE, 0x35 };

    private readonly BlowfishEngine _enc = new(), _dec = new();

    public Pk2Cipher(string key)
    {
        var k = System.Text.Encoding.ASCII.GetBytes(key);
        if (k.Length == 0 || k.Length > 56) throw new ArgumentException("pack key must be 1..56 characters");
        for (int i = 0; i < k.Length; i++) k[i] ^= BaseKey[i % BaseKey.Length];
        _enc.Init(true, new KeyParameter(k));
        _dec.Init(false, new KeyParameter(k));
    }

    public void Encrypt(byte[] buf, int off, int len) => Run(_enc, buf, off, len);
    public void Decrypt(byte[] buf, int off, int len) => Run(_dec, buf, off, len);

    // BouncyCastle reads each 32-bit half big-endian; the pack stores them little-endian, so every
    // word is byte-swapped around the block. A tail shorter than 8 bytes stays as it is.
    private static void Run(BlowfishEngine e, byte[] buf, int off, int len)
    {
        for (int p = off; p + 8 <= off + len; p += 8)
        {
            Swap(buf, p); Swap(buf, p + 4);
            e.ProcessBlock(buf, p, buf, p);
            Swap(buf, p); Swap(buf, p + 4);
        }
    }

    private static void Swap(byte[] b, int i)
    {
        (b[i], b[i + 3]) = (b[i + 3], b[i]);
        (b[i + 1], b[i + 2]) = (b[i + 2], b[i + 1]);
    }
}
