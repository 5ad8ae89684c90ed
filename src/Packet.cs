/*
 * Builds and reads the plain packets that travel sealed through the relay: a Kind byte, then JSON
 * or raw bytes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Prirofen.Support
{
    public static class Packet
    {
        public static byte[] Json(Kind kind, object value) { return Join(kind, Rules.JsonBytes(value)); }
        public static Dictionary<string, object> Read(byte[] packet) { return Rules.Json(packet.Skip(1).ToArray()); }
        public static byte[] Join(Kind kind, params byte[][] parts) { return new[] { (byte)kind }.Concat(parts.SelectMany(part => part)).ToArray(); }
    }
}
