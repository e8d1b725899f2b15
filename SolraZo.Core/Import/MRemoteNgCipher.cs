using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace SolraZo.Core.Import;

/// <summary>
/// mRemoteNG's password encryption. An AEAD field is Base64 of <c>salt || nonce || ciphertext || tag</c>, under a
/// 256-bit key derived with PBKDF2-HMAC-SHA1 from the password and the 128-bit salt at the file's declared iteration
/// count; the salt is also the associated data. A legacy field is Base64 of <c>IV || ciphertext</c> under AES-CBC with
/// the MD5 of the password as key.
///
/// The engine and mode are whatever the file's own attributes name: AES, Serpent or Twofish under GCM, CCM or EAX.
/// </summary>
public sealed class MRemoteNgCipher
{
    /// <summary>The password every file assumes when it has never been given one.</summary>
    public const string DefaultPassword = "mR3m";

    /// <summary>
    /// Sixteen bytes is the salt, the tag (TagBits / 8) and the legacy IV, which is also one AES
    /// block.
    /// </summary>
    private const int SaltBytes = 16;
    private const int TagBits = 128;
    private const int KeyBits = 256;

    private readonly string _engine;
    private readonly string _mode;
    private readonly int _iterations;

    /// <summary>True for the AES-128/CBC scheme keyed with the MD5 of the password.</summary>
    public bool IsLegacy { get; }

    /// <summary>
    /// Instances come only from Legacy and Aead, so _engine and _mode are always upper-case names
    /// that the Engine, Mode and NonceBytes comparisons match exactly.
    /// </summary>
    private MRemoteNgCipher(bool legacy, string engine, string mode, int iterations)
    {
        IsLegacy = legacy;
        _engine = engine;
        _mode = mode;
        _iterations = iterations;
    }

    /// <summary>The original scheme: AES-128, CBC mode, a key that is the MD5 of the password, and PKCS7 padding. What a file that names no engine uses.</summary>
    public static MRemoteNgCipher Legacy() => new(true, "AES", "CBC", 0);

    /// <summary>
    /// The AEAD scheme, under the engine and mode the file names. Returns null when the engine is not AES, Serpent or
    /// Twofish, when the mode is not GCM, CCM or EAX, or when the iteration count is above the accepted ceiling. A count
    /// below 1000 is raised to 1000.
    /// </summary>
    public static MRemoteNgCipher? Aead(string engine, string mode, int iterations)
    {
        // Surrounding whitespace in an attribute is ignored, so " GCM " is accepted.
        engine = engine.Trim();
        mode = mode.Trim();

        if (!engine.Equals("AES", StringComparison.OrdinalIgnoreCase)
            && !engine.Equals("Serpent", StringComparison.OrdinalIgnoreCase)
            && !engine.Equals("Twofish", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!mode.Equals("GCM", StringComparison.OrdinalIgnoreCase)
            && !mode.Equals("CCM", StringComparison.OrdinalIgnoreCase)
            && !mode.Equals("EAX", StringComparison.OrdinalIgnoreCase))
            return null;

        // A value below the floor is raised and one above the ceiling is rejected: 0 becomes 1000,
        // and 6,000,000 returns null.
        if (iterations < 1000) iterations = 1000;
        if (iterations > 5_000_000) return null;

        // Upper-casing is required because the switches and NonceBytes compare exactly. Without
        // it, "ccm" would get a 16-byte nonce and a GCM mode.
        return new MRemoteNgCipher(false, engine.ToUpperInvariant(), mode.ToUpperInvariant(), iterations);
    }

    /// <summary>
    /// The default arm is reached only by "AES", since Aead rejects every other name.
    /// </summary>
    private IBlockCipher Engine() => _engine switch
    {
        "SERPENT" => new SerpentEngine(),
        "TWOFISH" => new TwofishEngine(),
        _ => new AesEngine(),
    };

    /// <summary>
    /// A fresh mode and engine are built for each call, so no cipher state is shared between
    /// fields.
    /// </summary>
    private IAeadBlockCipher Mode() => _mode switch
    {
        "CCM" => new CcmBlockCipher(Engine()),
        "EAX" => new EaxBlockCipher(Engine()),
        _ => new GcmBlockCipher(Engine()),
    };

    /// <summary>Bytes of nonce a field carries: thirteen under CCM, sixteen otherwise.</summary>
    private int NonceBytes => _mode == "CCM" ? 13 : SaltBytes;

    /// <summary>
    /// PBKDF2 with BouncyCastle's default HMAC-SHA1. KeyBits gives a 32-byte key. The cost is paid
    /// once per field because each field has its own salt.
    /// </summary>
    private byte[] DeriveKey(string password, byte[] salt)
    {
        var generator = new Pkcs5S2ParametersGenerator();
        generator.Init(PbeParametersGenerator.Pkcs5PasswordToBytes(password.ToCharArray()), salt, _iterations);
        return ((KeyParameter)generator.GenerateDerivedMacParameters(KeyBits)).GetKey();
    }

    /// <summary>
    /// Reads one field. Null when the value is not usable — not Base64, too short to hold its framing, or unauthenticated.
    /// </summary>
    public string? Decrypt(string value, string password)
    {
        // An empty field is an empty password.
        if (string.IsNullOrEmpty(value)) return "";

        byte[] data;
        // Whitespace around the Base64 is tolerated.
        try { data = Convert.FromBase64String(value.Trim()); }
        catch (FormatException) { return null; }

        try
        {
            // A failed tag check raises a CryptoException. Invalid UTF-8 from Strict raises a
            // DecoderFallbackException, which is an ArgumentException. Both come back as null.
            return IsLegacy ? DecryptLegacy(data, password) : DecryptAead(data, password);
        }
        catch (Exception ex) when (ex is CryptoException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    private string? DecryptAead(byte[] data, string password)
    {
        int nonceBytes = NonceBytes;
        // The minimum is salt + nonce + tag: 48 bytes under GCM or EAX, 45 under CCM. The
        // ciphertext itself may be empty.
        if (data.Length < SaltBytes + nonceBytes + SaltBytes) return null;

        var salt = data[..SaltBytes];
        var nonce = data[SaltBytes..(SaltBytes + nonceBytes)];
        var ciphered = data[(SaltBytes + nonceBytes)..];

        var mode = Mode();
        // The salt is also the associated data, so a changed salt fails the tag as well as the
        // key.
        mode.Init(false, new AeadParameters(new KeyParameter(DeriveKey(password, salt)), TagBits, nonce, salt));

        // On decryption the output size leaves out the tag. Count, not the array length, gives the
        // plaintext length.
        var plain = new byte[mode.GetOutputSize(ciphered.Length)];
        int count = mode.ProcessBytes(ciphered, plain);
        count += mode.DoFinal(plain, count);

        return Strict.GetString(plain, 0, count);
    }

    private static string DecryptLegacy(byte[] data, string password)
    {
        // At least the IV plus one block, in whole blocks: 32 bytes is the smallest. The null
        // flows out of Decrypt unchanged.
        if (data.Length < 32 || data.Length % SaltBytes != 0) return null!;

        using var aes = Aes.Create();
        // MD5 yields 16 bytes, which makes this AES-128.
        aes.Key = MD5.HashData(Encoding.UTF8.GetBytes(password));

        var result = aes.DecryptCbc(data.AsSpan(SaltBytes), data.AsSpan(0, SaltBytes), PaddingMode.PKCS7);
        return Strict.GetString(result);
    }

    /// <summary>
    /// Writes one field in the layout <see cref="Decrypt"/> reads: a fresh random salt and nonce followed by the
    /// ciphertext and tag, or, for the legacy scheme, a fresh random IV followed by the ciphertext.
    /// </summary>
    public string Encrypt(string text, string password)
    {
        if (IsLegacy)
        {
            using var aes = Aes.Create();
            aes.Key = MD5.HashData(Encoding.UTF8.GetBytes(password));

            var iv = RandomNumberGenerator.GetBytes(SaltBytes);
            byte[] body = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv, PaddingMode.PKCS7);

            var framed = new byte[iv.Length + body.Length];
            iv.CopyTo(framed, 0);
            body.CopyTo(framed, iv.Length);

            return Convert.ToBase64String(framed);
        }

        // A fresh salt per field means a fresh key per field, so the same text never encrypts the
        // same way twice.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);

        var mode = Mode();
        mode.Init(true, new AeadParameters(new KeyParameter(DeriveKey(password, salt)), TagBits, nonce, salt));

        byte[] plain = Encoding.UTF8.GetBytes(text);
        // On encryption the output size includes the 16-byte tag.
        var ciphered = new byte[mode.GetOutputSize(plain.Length)];
        int count = mode.ProcessBytes(plain, ciphered);
        count += mode.DoFinal(ciphered, count);

        // The salt, nonce and ciphertext-plus-tag are laid out in the order DecryptAead slices
        // them.
        var output = new byte[salt.Length + nonce.Length + count];
        int cursor = 0;
        salt.CopyTo(output, cursor); cursor += salt.Length;
        nonce.CopyTo(output, cursor); cursor += nonce.Length;
        ciphered.AsSpan(0, count).CopyTo(output.AsSpan(cursor));
        cursor += count;

        return Convert.ToBase64String(output);
    }

    // Throws on invalid UTF-8, so a wrong key reads as a failure rather than as garbage text.
    private static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
