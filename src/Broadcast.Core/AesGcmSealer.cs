/*
 * Encrypts byte blocks with AES-GCM under one 32-byte key. Seal lays out a random 12-byte nonce,
 * then the ciphertext, then the 16-byte tag, and Open splits that same layout back apart.
 */
using System.Security.Cryptography;

namespace Broadcast.Core;

/// <summary>AES-256-GCM with a fresh 96-bit nonce per file: nonce‖ciphertext‖tag.</summary>
public sealed class AesGcmSealer : IOfflineSealer
{
   private readonly byte[] key;

   public AesGcmSealer(byte[] key)
   {
      if (key.Length != 32)
         throw new ArgumentException("a 256-bit key", nameof(key));
      this.key = key;
   }

   public byte[] Seal(ReadOnlySpan<byte> plain)
   {
      // For example, 100 plain bytes give 12 + 100 + 16 = 128 output bytes.
      var output = new byte[12 + plain.Length + 16];
      Span<byte> nonce = output.AsSpan(0, 12);
      RandomNumberGenerator.Fill(nonce);
      using var aes = new AesGcm(key, 16);
      aes.Encrypt(nonce, plain, output.AsSpan(12, plain.Length), output.AsSpan(12 + plain.Length, 16));
      return output;
   }

   public byte[] Open(ReadOnlySpan<byte> sealedBytes)
   {
      // 28 bytes is the nonce plus the tag, which is what an empty plaintext seals to.
      if (sealedBytes.Length < 28)
         throw new CryptographicException("too short");
      var plain = new byte[sealedBytes.Length - 28];
      using var aes = new AesGcm(key, 16);
      aes.Decrypt(sealedBytes[..12], sealedBytes[12..^16], sealedBytes[^16..], plain);
      return plain;
   }
}
