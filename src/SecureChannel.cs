/*
 * Seals packets end to end between the two sides, so the relay sees only ciphertext. Each
 * direction has its own AES-256-GCM key, derived with HMAC-SHA256 from the invitation key, the room
 * and the nonce the relay gave the room. A sealed packet is a 12-byte nonce from the sender's
 * counter, the ciphertext and a 16-byte tag.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Prirofen.Support
{
    public sealed class SecureChannel
    {
        private readonly byte[] sendKey, receiveKey;
        private long counter;

        public SecureChannel(byte[] secret, string room, string nonce, bool host)
        {
            sendKey = Derive(secret, room, nonce, host);
            receiveKey = Derive(secret, room, nonce, !host);
        }
        private static byte[] Derive(byte[] secret, string room, string nonce, bool fromHost)
        {
            using (HMACSHA256 hmac = new HMACSHA256(secret)) return hmac.ComputeHash(Encoding.UTF8.GetBytes((fromHost ? "host|" : "joiner|") + room + "|" + nonce));
        }
        /// <summary>
        /// The output is 28 bytes longer than plain. Safe to call from several threads.
        /// </summary>
        public byte[] Seal(byte[] plain)
        {
            byte[] result = new byte[plain.Length + 28];
            Buffer.BlockCopy(BitConverter.GetBytes(Interlocked.Increment(ref counter)), 0, result, 4, 8);
            GcmBlockCipher gcm = Cipher(true, sendKey, result);
            gcm.DoFinal(result, 12 + gcm.ProcessBytes(plain, 0, plain.Length, result, 12));
            return result;
        }
        /// <summary>
        /// Throws InvalidCipherTextException when the packet was not sealed by the other side with
        /// the same key, room and nonce, or was changed on the way.
        /// </summary>
        public byte[] Open(byte[] sealedPacket)
        {
            if (sealedPacket.Length < 28) throw new System.IO.InvalidDataException();
            byte[] plain = new byte[sealedPacket.Length - 28];
            GcmBlockCipher gcm = Cipher(false, receiveKey, sealedPacket);
            gcm.DoFinal(plain, gcm.ProcessBytes(sealedPacket, 12, sealedPacket.Length - 12, plain, 0));
            return plain;
        }
        private static GcmBlockCipher Cipher(bool seal, byte[] key, byte[] packet)
        {
            byte[] nonce = new byte[12];
            Buffer.BlockCopy(packet, 0, nonce, 0, 12);
            GcmBlockCipher gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(seal, new AeadParameters(new KeyParameter(key), 128, nonce));
            return gcm;
        }
    }
}
