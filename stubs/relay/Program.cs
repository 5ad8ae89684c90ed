/*
 * Stand-in for the WSS relay that both sides of a session connect to; the program's own relay is
 * not in these sources. It listens on localhost with a self-signed certificate that it makes at
 * start and writes as PEM (its subject differs each time, since Mono's cert-sync keeps one
 * certificate per subject), pairs one creator and one joiner per room, forwards binary messages as
 * base64 and tells the other side when one leaves. Usage: Relay PORT CERTIFICATE.pem
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Prirofen.Relay
{
    public static class Program
    {
        private sealed class Peer
        {
            public WebSocket Socket;
            public readonly SemaphoreSlim Sending = new SemaphoreSlim(1, 1);
            public async Task Send(object message)
            {
                await Sending.WaitAsync();
                try { await Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception) { }
                finally { Sending.Release(); }
            }
        }
        private sealed class Room
        {
            public string Id, Nonce;
            public Peer Creator, Joiner;
            public bool Ready;
            public Peer Other(Peer peer) { return peer == Creator ? Joiner : Creator; }
        }
        private static readonly ConcurrentDictionary<string, Room> rooms = new ConcurrentDictionary<string, Room>();

        public static void Main(string[] args)
        {
            using RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=relay stand-in " + DateTime.UtcNow.Ticks, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder(); names.AddDnsName("localhost"); request.CertificateExtensions.Add(names.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(args[1], certificate.ExportCertificatePem() + "\n");
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(int.Parse(args[0]), listen => listen.UseHttps(certificate)));
            WebApplication app = builder.Build();
            app.UseWebSockets();
            app.Run(async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
                await Serve(new Peer { Socket = await context.WebSockets.AcceptWebSocketAsync() });
            });
            app.Run();
        }
        /// <summary>
        /// Reads one side's messages until it leaves, then ends its room for the other side.
        /// </summary>
        private static async Task Serve(Peer peer)
        {
            Room room = null;
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    MemoryStream message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await peer.Socket.ReceiveAsync(buffer, CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close || message.Length > 16 << 20) return;
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        Peer other = room?.Other(peer);
                        if (other == null) await peer.Send(new { type = "error" });
                        else await other.Send(new { type = "message", data = Convert.ToBase64String(message.ToArray()) });
                        continue;
                    }
                    JsonElement data = JsonDocument.Parse(message.ToArray()).RootElement;
                    string type = data.GetProperty("type").GetString();
                    if (type == "create" && room == null)
                    {
                        string id;
                        do id = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString(); while (rooms.ContainsKey(id));
                        room = new Room { Id = id, Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), Creator = peer };
                        rooms[id] = room;
                        await peer.Send(new { type = "created", id, nonce = room.Nonce });
                    }
                    else if (type == "ready" && room != null && room.Creator == peer && !room.Ready)
                    {
                        room.Ready = true;
                        await peer.Send(new { type = "waiting" });
                    }
                    else if (type == "join" && room == null && rooms.TryGetValue(data.GetProperty("id").GetString() ?? "", out Room wanted) && wanted.Ready && Interlocked.CompareExchange(ref wanted.Joiner, peer, null) == null)
                    {
                        room = wanted;
                        await peer.Send(new { type = "joined", id = room.Id, nonce = room.Nonce });
                        await room.Creator.Send(new { type = "peer" });
                    }
                    else await peer.Send(new { type = "error" });
                }
            }
            catch (Exception) { }
            finally
            {
                if (room != null && rooms.TryRemove(room.Id, out _))
                {
                    Peer other = room.Other(peer);
                    if (other != null) await other.Send(new { type = "ended" });
                }
            }
        }
    }
}
