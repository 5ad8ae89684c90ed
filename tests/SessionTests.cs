/*
 * Two Sessions, wired as Main wires them, meeting through the relay stand-in that tests/run starts:
 * consent, frames, chat, permissions, remote input through the user32 stand-in, and ending.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Prirofen.Support.Tests
{
    /// <summary>
    /// Each test starts a host Session that publishes an invitation and answers the consent request
    /// with a fixed Decision, then a joiner Session built from that invitation's room ID and key
    /// text. Session callbacks complete TaskCompletionSources or fill BlockingCollections, which
    /// the tests await with a 20-second limit. The input test reads the temporary log named by
    /// USER32_LOG back as one line per input sent to the desktop.
    /// </summary>
    public sealed class SessionTests : IDisposable
    {
        /// <summary>
        /// The RELAY environment variable overrides the default local address.
        /// </summary>
        private static readonly Uri relay = new Uri(Environment.GetEnvironmentVariable("RELAY") ?? "wss://localhost:5443");
        private readonly string log = Path.GetTempFileName();
        /// <summary>
        /// Set with TrySetResult, so a callback firing twice does not throw.
        /// </summary>
        private readonly TaskCompletionSource<bool> hostConnected = new TaskCompletionSource<bool>(), joinerConnected = new TaskCompletionSource<bool>(), hostEnded = new TaskCompletionSource<bool>(), joinerEnded = new TaskCompletionSource<bool>();
        private readonly BlockingCollection<string> hostChat = new BlockingCollection<string>(), joinerChat = new BlockingCollection<string>();
        private readonly ConcurrentQueue<string> hostStatus = new ConcurrentQueue<string>();
        private readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();
        /// <summary>
        /// Holds paused, control and generation in the order Permission reports them.
        /// </summary>
        private readonly BlockingCollection<Tuple<bool, bool, int>> permissions = new BlockingCollection<Tuple<bool, bool, int>>();
        private Session host, joiner;

        /// <summary>
        /// Each test instance gets its own log file, set before any Session exists.
        /// </summary>
        public SessionTests() { Environment.SetEnvironmentVariable("USER32_LOG", log); }
        /// <summary>
        /// Null-conditional because Connect may have failed before creating either session.
        /// </summary>
        public void Dispose() { joiner?.Dispose(); host?.Dispose(); File.Delete(log); }

        private async Task Connect(Decision decision, bool wantControl)
        {
            TaskCompletionSource<string[]> invitation = new TaskCompletionSource<string[]>();
            // The host's 20-byte key reaches the joiner only as the invitation's text, which
            // ParseKey turns back into bytes, so GroupKey and ParseKey are exercised on the way.
            host = new Session(true, "Cliente", null, Rules.Random(20), true);
            host.Status = hostStatus.Enqueue; host.Invitation = (id, key) => invitation.TrySetResult(new[] { id, key });
            // Ask ignores the requester's name and wish and always answers with the test's
            // decision.
            host.Ask = (name, wanted) => Task.FromResult(decision);
            host.Connected = control => hostConnected.TrySetResult(control); host.Chat = hostChat.Add; host.Ended = () => hostEnded.TrySetResult(true);
            await host.Start(relay);
            // The joiner can start only once the host has a room ID to hand out.
            string[] invite = await Within(invitation.Task);
            joiner = new Session(false, "Técnico", invite[0], Rules.ParseKey(invite[1]), wantControl);
            joiner.Connected = control => joinerConnected.TrySetResult(control); joiner.Chat = joinerChat.Add; joiner.Ended = () => joinerEnded.TrySetResult(true);
            joiner.Frame = p => { frames.Add(p); return Task.CompletedTask; };
            joiner.Permission = (paused, control, generation) => permissions.Add(Tuple.Create(paused, control, generation));
            await joiner.Start(relay);
        }
        /// <summary>
        /// If the 20-second delay finishes first, WhenAny returns it and Assert.Same fails the
        /// test.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task) { Assert.Same(task, await Task.WhenAny(task, Task.Delay(20000))); return await task; }
        /// <summary>
        /// Waits off the test's thread, which the sessions' own continuations may need.
        /// </summary>
        private static async Task<T> Take<T>(BlockingCollection<T> items) { T item = default(T); Assert.True(await Task.Run(() => items.TryTake(out item, 20000))); return item; }
        /// <summary>
        /// The relay keeps order, so once this chat line reaches the host all that was sent before
        /// it has been handled there.
        /// </summary>
        private async Task Barrier() { await joiner.SendChat("."); Assert.Equal(".", await Take(hostChat)); }

        [Fact]
        public async Task ConsentWithControlStreamsFramesAndChatBothWays()
        {
            await Connect(new Decision { Allow = true, Control = true }, true);
            Assert.True(await Within(hostConnected.Task));
            Assert.True(await Within(joinerConnected.Task));
            // The joiner's first chat line is the connection notice naming the host's display
            // name.
            Assert.StartsWith("Conectado a Cliente.", await Take(joinerChat));
            // The second frame comes only after the first one's acknowledgement.
            for (int i = 0; i < 2; i++)
            {
                byte[] frame = await Take(frames);
                Assert.Equal((byte)Kind.Frame, frame[0]);
                // The frame's layout: Kind at byte 0, a zero int at 9, the image length at 13 and
                // the JPEG from 17; a 1,017-byte frame carries 1,000 JPEG bytes.
                Assert.Equal(0, BitConverter.ToInt32(frame, 9));
                Assert.Equal(frame.Length - 17, BitConverter.ToInt32(frame, 13));
                // A width of at most 1280 agrees with ScreenCodec's cap.
                using (Image image = Image.FromStream(new MemoryStream(frame, 17, frame.Length - 17))) Assert.InRange(image.Width, 1, 1280);
            }
            await joiner.SendChat("Bom dia");
            Assert.Equal("Bom dia", await Take(hostChat));
            // Line breaks, CRLF or LF, arrive unchanged.
            await joiner.SendChat("Linha 1\r\nLinha 2");
            Assert.Equal("Linha 1\r\nLinha 2", await Take(hostChat));
            await host.SendChat("Olá,\ntudo bem?");
            Assert.Equal("Olá,\ntudo bem?", await Take(joinerChat));
        }

        [Fact]
        public async Task RefusedConsentEndsBothSides()
        {
            // A new Decision has Allow false, which counts as a refusal.
            await Connect(new Decision(), true);
            await Within(hostEnded.Task);
            await Within(joinerEnded.Task);
            Assert.Contains("Solicitação recusada pelo cliente.", hostStatus);
            Assert.False(hostConnected.Task.IsCompleted);
        }

        [Fact]
        public async Task PauseReachesTheJoinerWithTheNewGeneration()
        {
            // Allowing without Control connects the joiner with control false.
            await Connect(new Decision { Allow = true }, true);
            Assert.False(await Within(joinerConnected.Task));
            await host.ChangePermissions(true, false);
            // The first change after connecting is reported with generation 1.
            Assert.Equal(Tuple.Create(true, false, 1), await Take(permissions));
        }

        [Fact]
        public async Task OneSideStoppingEndsTheOther()
        {
            await Connect(new Decision { Allow = true }, false);
            await Within(hostConnected.Task);
            // The host learns of the stop through the relay's ended message, not from the joiner
            // directly.
            joiner.Stop();
            await Within(hostEnded.Task);
        }

        [Fact]
        public async Task InputReachesTheHostDesktopOnlyWhileControlIsAllowed()
        {
            await Connect(new Decision { Allow = true, Control = true }, true);
            await Within(hostConnected.Task);
            await Within(joinerConnected.Task);
            // Traced through Apply: the move reads x 0x7FFF = 32767 and y 0x4000 = 16384 with
            // flags 0x8001 = 32769; left down and up give flags 2 and 4; the wheel's 0xFF88 is
            // -120 with flag 0x0800 = 2048; key 65 goes down and up, key 66 stays down.
            foreach (byte[] input in new[] { new byte[] { 1, 0xFF, 0x7F, 0x00, 0x40 }, new byte[] { 2, 0, 0 }, new byte[] { 2, 0, 1 }, new byte[] { 3, 0x88, 0xFF }, new byte[] { 4, 65, 0, 0 }, new byte[] { 4, 65, 0, 1 }, new byte[] { 4, 66, 0, 0 } }) await joiner.SendInput(input);
            await Barrier();
            Assert.Equal(new[] { "mouse 32767 16384 0 32769", "mouse 0 0 0 2", "mouse 0 0 0 4", "mouse 0 0 -120 2048", "key 65 0", "key 65 2", "key 66 0" }, File.ReadAllLines(log));
            // Pausing lets the held key go, and input sent while paused reaches nothing.
            await host.ChangePermissions(true, true);
            // Key 66 was still held, so ReleaseAll sends its key-up; no button is held, since the
            // left one was released.
            Assert.Equal("key 66 2", File.ReadAllLines(log).Last());
            // Drains the pause notice so the permission queue stays in step.
            await Take(permissions);
            await joiner.SendInput(new byte[] { 4, 67, 0, 0 });
            await Barrier();
            // Seven lines from before plus the release: key 67, sent while paused, wrote nothing.
            Assert.Equal(8, File.ReadAllLines(log).Length);
        }
    }
}
