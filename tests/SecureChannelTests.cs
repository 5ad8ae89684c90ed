/*
 * Tests of the end-to-end sealing between the two sides and of the consent rules for input.
 */
using System;
using System.Text;
using Xunit;

namespace Prirofen.Support.Tests
{
    /// <summary>
    /// Builds a host and a joiner SecureChannel from the same key, room and nonce and checks that
    /// each opens only what the other sealed, then steps a ConsentState through each condition
    /// MayInput needs.
    /// </summary>
    public class SecureChannelTests
    {
        [Fact]
        public void SealedPacketOpensOnTheOtherSideOnly()
        {
            byte[] key = Rules.Random(20), plain = Encoding.UTF8.GetBytes("olá");
            // The nonce is any string both sides agree on; only its equality matters to the
            // derived keys.
            SecureChannel host = new SecureChannel(key, "123456", "bm9uY2U=", true), joiner = new SecureChannel(key, "123456", "bm9uY2U=", false);
            byte[] sealedPacket = host.Seal(plain);
            // The 28 extra bytes are the 12-byte nonce in front and the 16-byte GCM tag at the
            // end.
            Assert.Equal(plain.Length + 28, sealedPacket.Length);
            Assert.Equal(plain, joiner.Open(sealedPacket));
            Assert.Equal(plain, host.Open(joiner.Seal(plain)));
            // The host opens with the joiner's direction key, so its own packet fails
            // authentication.
            Assert.ThrowsAny<Exception>(() => host.Open(sealedPacket));
            // A room one digit off derives different keys, as does a different random secret
            // below.
            Assert.ThrowsAny<Exception>(() => new SecureChannel(key, "123457", "bm9uY2U=", false).Open(sealedPacket));
            Assert.ThrowsAny<Exception>(() => new SecureChannel(Rules.Random(20), "123456", "bm9uY2U=", false).Open(sealedPacket));
            // Flipping any single bit, in the nonce, the ciphertext or the tag, must make Open
            // throw.
            for (int i = 0; i < sealedPacket.Length; i++)
            {
                byte[] changed = (byte[])sealedPacket.Clone(); changed[i] ^= 1;
                Assert.ThrowsAny<Exception>(() => joiner.Open(changed));
            }
        }

        [Fact]
        public void InputOnlyAfterAcceptWithControlUnpausedAndBeforeStop()
        {
            ConsentState state = new ConsentState();
            Assert.False(state.MayInput);
            state.Accept(false); Assert.False(state.MayInput);
            state.SetControl(true); Assert.True(state.MayInput);
            state.SetPaused(true); Assert.False(state.MayInput);
            // Unpausing first shows that the stop alone blocks input.
            state.SetPaused(false); state.Stop(); Assert.False(state.MayInput);
        }
    }
}
