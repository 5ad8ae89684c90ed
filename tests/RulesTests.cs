/*
 * Tests of the checks in Rules that the settings, the invitation and the relay replies rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Prirofen.Support.Tests
{
    /// <summary>
    /// Drives Rules' parsers for the server address, display name, room ID and invitation key, and
    /// its JSON helpers, checking each normalized result and that malformed text throws
    /// ArgumentException while missing or mistyped JSON fields throw InvalidDataException.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void ServerAddsWssAndRefusesOtherSchemes()
        {
            Assert.Equal("wss://relay.example:8443/", Rules.Server("  relay.example:8443 ").ToString());
            Assert.Equal("wss://relay.example/path", Rules.Server("wss://relay.example/path").ToString());
            foreach (string bad in new[] { "ws://relay.example", "https://relay.example", "", "wss://" }) Assert.Throws<ArgumentException>(() => Rules.Server(bad));
        }

        [Fact]
        public void SettingsRoundTripThroughJson()
        {
            // The round trip goes through JavaScriptSerializer, so the values come back as strings
            // in the dictionary, and Name has trimmed " Ana " to "Ana".
            Dictionary<string, object> data = Rules.Json(Rules.JsonBytes(new { server = Rules.Server("relay.example").ToString(), name = Rules.Name(" Ana ") }));
            Assert.Equal("wss://relay.example/", Rules.Text(data, "server", 500));
            Assert.Equal("Ana", Rules.Text(data, "name", 60));
            // max limits the length: "Ana" has 3 characters, more than 2.
            Assert.Throws<InvalidDataException>(() => Rules.Text(data, "name", 2));
            Assert.Throws<InvalidDataException>(() => Rules.Text(data, "other", 60));
            // A string value is not a bool, so Bool refuses it just as it would a missing key.
            Assert.Throws<InvalidDataException>(() => Rules.Bool(data, "name"));
            Assert.Throws<ArgumentException>(() => Rules.Name("a\tb"));
            Assert.Throws<ArgumentException>(() => Rules.Name(new string('a', 61)));
        }

        [Fact]
        public void InvitationKeyRoundTripsAndRefusesOtherLengths()
        {
            byte[] key = Rules.Random(20);
            string text = Rules.GroupKey(key);
            Assert.Matches("^([A-Z2-7]{4}-){7}[A-Z2-7]{4}$", text);
            // ParseKey drops spaces and dashes and upper-cases the text, so lower case and extra
            // spacing give back the same 20 bytes.
            Assert.Equal(key, Rules.ParseKey(" " + text.ToLowerInvariant().Replace("-", " - ")));
            // A fixed vector: the first five bytes 00 01 02 03 04 split into 5-bit groups
            // 0,0,0,16,4,0,24,4, which index AAAQEAYE in the alphabet.
            Assert.Equal("AAAQ-EAYE-AUDA-OCAJ-BIFQ-YDIO-B4IB-CEQT", Rules.GroupKey(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19 }));
            // Dropping or adding a character leaves 31 or 33; '1' is not among the Base32 digits
            // 2–7.
            foreach (string bad in new[] { text.Substring(1), text + "A", text.Replace(text[0], '1') }) Assert.Throws<ArgumentException>(() => Rules.ParseKey(bad));
        }

        [Fact]
        public void RoomTakesSixToTenDigits()
        {
            Assert.Equal("123456789", Rules.Room("123 456 789"));
            // Five digits is too short, eleven too long, and a letter is not a digit.
            foreach (string bad in new[] { "12345", "12345678901", "12345a" }) Assert.Throws<ArgumentException>(() => Rules.Room(bad));
        }
    }
}
