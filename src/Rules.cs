/*
 * Holds the limits and the checks shared by the window and the session: JSON in and out, the
 * server address, the display name, the room ID, the invitation key in Base32 groups and the
 * relay's room authenticator. What a user can mend throws ArgumentException with a message that
 * Main shows; what a peer or a file sends wrong throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Prirofen.Support
{
    public static class Rules
    {
        /// <summary>
        /// The largest plain packet, and the largest relay message: a MaxPacket packet sealed (28
        /// bytes more), in base64, inside its JSON envelope.
        /// </summary>
        public const int MaxPacket = 4 * 1024 * 1024;
        public const int MaxWire = (MaxPacket + 28 + 2) / 3 * 4 + 256;
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static Dictionary<string, object> Json(byte[] bytes)
        {
            Dictionary<string, object> data = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
            if (data == null) throw new InvalidDataException();
            return data;
        }
        public static byte[] JsonBytes(object value) { return Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value)); }
        public static string Text(Dictionary<string, object> data, string key, int max)
        {
            if (!data.TryGetValue(key, out object value) || !(value is string text) || text.Length > max) throw new InvalidDataException(key);
            return text;
        }
        public static bool Bool(Dictionary<string, object> data, string key)
        {
            if (!data.TryGetValue(key, out object value) || !(value is bool flag)) throw new InvalidDataException(key);
            return flag;
        }
        /// <summary>
        /// "relay.example:8443" becomes wss://relay.example:8443/; http, https and ws are refused.
        /// </summary>
        public static Uri Server(string text)
        {
            string address = (text ?? "").Trim();
            if (!address.Contains("://")) address = "wss://" + address;
            if (!Uri.TryCreate(address, UriKind.Absolute, out Uri server) || server.Scheme != "wss" || server.Host.Length == 0) throw new ArgumentException("Informe o servidor no formato wss://endereço:porta.");
            return server;
        }
        public static string Name(string text)
        {
            string name = (text ?? "").Trim();
            if (name.Length < 1 || name.Length > 60 || name.Any(char.IsControl)) throw new ArgumentException("Informe um nome de 1 a 60 caracteres.");
            return name;
        }
        /// <summary>
        /// "123 456 789" gives "123456789".
        /// </summary>
        public static string Room(string text)
        {
            string room = (text ?? "").Replace(" ", "");
            if (room.Length < 6 || room.Length > 10 || !room.All(c => c >= '0' && c <= '9')) throw new ArgumentException("Informe o ID de 6 a 10 dígitos do convite.");
            return room;
        }
        public static byte[] Random(int count)
        {
            byte[] bytes = new byte[count];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return bytes;
        }
        /// <summary>
        /// Base32 (RFC 4648) of the 20-byte key, 32 characters shown as eight groups of four.
        /// </summary>
        public static string GroupKey(byte[] key)
        {
            StringBuilder text = new StringBuilder();
            for (int bit = 0; bit < key.Length * 8; bit += 5)
            {
                int value = (key[bit / 8] << 8 | (bit / 8 + 1 < key.Length ? key[bit / 8 + 1] : 0)) >> (11 - bit % 8) & 31;
                if (text.Length % 5 == 4) text.Append('-');
                text.Append(Alphabet[value]);
            }
            return text.ToString();
        }
        public static byte[] ParseKey(string text)
        {
            string key = (text ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
            if (key.Length != 32 || key.Any(c => Alphabet.IndexOf(c) < 0)) throw new ArgumentException("Chave inválida. Confira os 32 caracteres do convite.");
            byte[] bytes = new byte[20];
            for (int i = 0; i < 32; i++)
            {
                int value = Alphabet.IndexOf(key[i]), bit = i * 5;
                bytes[bit / 8] |= (byte)(value << 3 >> bit % 8);
                if (bit % 8 > 3) bytes[bit / 8 + 1] |= (byte)(value << (11 - bit % 8));
            }
            return bytes;
        }
        /// <summary>
        /// Proves to the relay that the room's creator holds the key, without revealing it.
        /// </summary>
        public static string Auth(byte[] secret, string room)
        {
            using (HMACSHA256 hmac = new HMACSHA256(secret)) return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(room)));
        }
        public static byte[] B64Decode(string text) { return Convert.FromBase64String(text); }
    }
}
