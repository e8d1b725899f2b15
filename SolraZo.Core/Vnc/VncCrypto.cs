using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace SolraZo.Core.Vnc;

/// <summary>The sign-in responses that need cryptography.</summary>
public static class VncCrypto
{
    /// <summary>The challenge of sign in 2 encrypted with the password.</summary>
    public static byte[] VncResponse(byte[] challenge, string password)
        => VncResponse(challenge, Encoding.UTF8.GetBytes(password));

    internal static byte[] VncResponse(byte[] challenge, byte[] password)
    {
        // The key is the password cut down to eight bytes whose bits are
        // reversed, and the challenge goes through the DES cipher in ECB mode a
        // block at a time.
        byte[] key = new byte[8];
        for (int index = 0; index < Math.Min(8, password.Length); index++)
        {
            int source = password[index], reversed = 0;
            for (int bit = 0; bit < 8; bit++)
                if ((source & 1 << bit) != 0) reversed |= 0x80 >> bit;
            // 'a' (0x61) becomes 0x86. Passwords longer than eight bytes are cut, and shorter ones
            // are padded with zeros.
            key[index] = (byte)reversed;
        }
        var cipher = new DesEngine();
        cipher.Init(true, new KeyParameter(key));
        // A trailing partial block is dropped, so a 16 byte challenge gives a 16 byte response.
        byte[] response = new byte[challenge.Length / 8 * 8];
        for (int offset = 0; offset + 8 <= challenge.Length; offset += 8)
            cipher.ProcessBlock(challenge, offset, response, offset);
        return response;
    }

    /// <summary>
    /// The response of Apple Remote Desktop sign-in 30 for the user name and
    /// the password, or <c>null</c> when the server's key is unacceptable.
    /// </summary>
    public static byte[]? AppleResponse(
        int generator, byte[] prime, byte[] serverKey, string user, string password)
    {
        int length = prime.Length;
        // The server key must be exactly as long as the prime.
        if (length < 16 || serverKey.Length != length) return null;
        BigInteger modulus = Unsigned(prime);
        if (modulus <= BigInteger.One) return null;
        // The private exponent is at most 64 random bytes, fewer for a short prime.
        BigInteger privateKey = Unsigned(RandomNumberGenerator.GetBytes(Math.Min(length, 64)));
        // Only the low 16 bits of the generator are used.
        BigInteger publicKey = BigInteger.ModPow(generator & 0xFFFF, privateKey, modulus);
        // The shared secret, padded to the prime's length and hashed with MD5, gives the 16 byte
        // AES key.
        byte[] shared = MD5.HashData(Bytes(
            BigInteger.ModPow(Unsigned(serverKey), privateKey, modulus), length));
        // Random bytes stay after each name's terminator.
        byte[] credentials = RandomNumberGenerator.GetBytes(128);
        Put(credentials, user, 0);
        Put(credentials, password, 64);
        using var aes = Aes.Create();
        aes.Key = shared;
        // 128 bytes are eight whole AES blocks, so no padding is needed.
        byte[] encrypted = aes.EncryptEcb(credentials, PaddingMode.None);
        // Our public key follows the 128 encrypted bytes, padded to the prime's length.
        byte[] publicKeyBytes = Bytes(publicKey, length);
        byte[] response = new byte[encrypted.Length + publicKeyBytes.Length];
        int at = 0;
        encrypted.CopyTo(response, at); at += encrypted.Length;
        publicKeyBytes.CopyTo(response, at); at += publicKeyBytes.Length;
        return response;
    }

    private static void Put(byte[] credentials, string text, int offset)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // Cut to 63 bytes so the terminator fits in the 64 byte field; the cut may split a UTF-8
        // character.
        int length = Math.Min(bytes.Length, 63);
        Array.Copy(bytes, 0, credentials, offset, length);
        credentials[offset + length] = 0;
    }

    internal static BigInteger Unsigned(byte[] bigEndian) => new(bigEndian, isUnsigned: true, isBigEndian: true);

    /// <summary>
    /// Pads with zeros on the left or keeps the low count bytes: 0x0102 to 4 bytes gives 00 00 01
    /// 02.
    /// </summary>
    internal static byte[] Bytes(BigInteger value, int count)
    {
        byte[] magnitude = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        byte[] result = new byte[count];
        if (magnitude.Length >= count) Array.Copy(magnitude, magnitude.Length - count, result, 0, count);
        else Array.Copy(magnitude, 0, result, count - magnitude.Length, magnitude.Length);
        return result;
    }
}
