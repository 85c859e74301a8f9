/*
 * Drives P2pController over real loopback UDP: each test gets fresh databases, a running Server
 * and a Peer playing the device, sends protocol packets and checks replies by byte offset, along
 * with saved Device rows, DeviceList, Status counters and the worker's reports. Replies use the
 * request framing, so the command sits at bytes 6–7 and the payload starts at byte 8. Most tests
 * call Register first so the device is known before other commands arrive.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Velvebex.Common;
using Velvebex.P2pServer.Controllers;
using Velvebex.P2pServer.Models.DAL;
using Xunit;

namespace Velvebex.P2pServer.Tests
{
    public class P2pControllerTests : IDisposable
    {
        readonly Server server;
        readonly Peer device;

        public P2pControllerTests()
        {
            // The databases are made before the server starts receiving.
            TestDb.Create();
            server = new Server();
            device = new Peer(server.Port);
        }

        public void Dispose()
        {
            // The device socket is closed before the server and its timers are stopped.
            device.Dispose();
            server.Dispose();
        }

        static ushort Cmd(byte[] reply)
        {
            // The command field of a reply, at bytes 6–7.
            return BitConverter.ToUInt16(reply, 6);
        }

        static byte[] Part(byte[] b, int start, int count)
        {
            return b.Skip(start).Take(count).ToArray();
        }

        byte[] Register()
        {
            // A new GUID on each call, so two calls from the same MAC register two different
            // devices.
            return device.Hello(2, Guid.NewGuid(), Peer.Mac);
        }

        [Fact]
        public void InitAnswersANewGuidForAnEmptyOneKeepsAValidOneAndIgnoresAWrongCode()
        {
            // An empty GUID asks the server to hand out a new one.
            var reply = device.Hello(1, Guid.Empty, Peer.Mac);
            Assert.Equal(1, Cmd(reply));
            var guid = new Guid(Part(reply, 8, 16));
            Assert.NotEqual(Guid.Empty, guid);
            // The reply carries the new GUID at bytes 8–23, their sum at 24–27, and at 0–3 the
            // code SimGen makes from that sum and the device key.
            var sum = Peer.Sum(reply, 8, 16);
            Assert.Equal(sum, BitConverter.ToUInt32(reply, 24));
            Assert.Equal(Utils.SimGen(sum, Peer.Key), BitConverter.ToUInt32(reply, 0));

            // Sending a known GUID back gets that same GUID in the reply.
            Assert.Equal(guid, new Guid(Part(device.Hello(1, guid, Peer.Mac), 8, 16)));

            var body = Peer.Cat(guid.ToByteArray(), Peer.Mac, BitConverter.GetBytes(Peer.Key));
            // A code of 1 is not what SimGen gives for this body, so the server drops the packet
            // and nothing arrives within Silent's second.
            device.Send(1, 1, body);
            Assert.True(device.Silent());
        }

        [Fact]
        public void RegisterSavesTheDeviceAndAnswersItsMac()
        {
            var guid = Guid.NewGuid();
            var reply = device.Hello(2, guid, Peer.Mac);
            Assert.Equal(2, Cmd(reply));
            // The reply echoes the MAC at bytes 8–13 and puts its 6-byte sum at 14–17.
            Assert.Equal(Peer.Mac, Part(reply, 8, 6));
            Assert.Equal(Peer.Sum(Peer.Mac, 0, 6), BitConverter.ToUInt32(reply, 14));
            using (var db = new P2pServerContext())
            {
                // The row is keyed by the GUID and stores the MAC as upper-case hex, the key and
                // the UDP source port as IpPort.
                var saved = db.Devices.Find(guid);
                Assert.Equal("A1B2C30DE5F6", saved.PhysicalAddress);
                Assert.Equal(Peer.Key, saved.P2pKey);
                Assert.Equal(device.Port, saved.IpPort);
            }
        }

        [Fact]
        public void RegisterGivesAMacHeldByAnotherGuidNewLastBytes()
        {
            Register();
            // A second GUID with the same MAC gets back a MAC that keeps the first three bytes but
            // differs after them.
            var mac = Part(device.Hello(2, Guid.NewGuid(), Peer.Mac), 8, 6);
            Assert.Equal(Part(Peer.Mac, 0, 3), Part(mac, 0, 3));
            Assert.NotEqual(Peer.Mac, mac);
            using (var db = new P2pServerContext())
                Assert.Equal(2, db.Devices.Select(d => d.PhysicalAddress).Distinct().Count());
        }

        [Fact]
        public void HeartbeatUpdatesTheAddressesAndAnswersTheTime()
        {
            Register();
            var reply = device.Heartbeat(Peer.Mac);
            Assert.Equal(3, Cmd(reply));
            // The reply's bytes 8–10 are the year minus 2000, the month and the day of the
            // server's clock.
            Assert.Equal(new[] { (byte)(DateTime.Now.Year - 2000), (byte)DateTime.Now.Month, (byte)DateTime.Now.Day }, Part(reply, 8, 3));
            // DeviceList keeps the UDP source port as IpPort and takes the LAN address and port
            // from the heartbeat body.
            var d = server.Control.DeviceList.Single();
            Assert.Equal(device.Port, d.IpPort);
            Assert.Equal("192.168.1.20", d.LocalIpAddress);
            Assert.Equal(4000, d.LocalIpPort);
        }

        [Fact]
        public void HeartbeatFromAnUnknownDeviceOrWithAWrongCodeGetsTheRegisterCommand()
        {
            // With no Register, the MAC is unknown, so the reply is command 0x10 with the MAC at
            // bytes 8–13.
            var reply = device.Heartbeat(Peer.Mac);
            Assert.Equal(0x10, Cmd(reply));
            Assert.Equal(Peer.Mac, Part(reply, 8, 6));
            // That reply's code uses the fixed value 2014072410 in place of a device key.
            Assert.Equal(Utils.SimGen(Peer.Sum(Peer.Mac, 0, 6), 2014072410u), BitConverter.ToUInt32(reply, 0));

            Register();
            // A known device signing with the wrong key gets the same 0x10 reply.
            Assert.Equal(0x10, Cmd(device.Heartbeat(Peer.Mac, 4000, Peer.Key + 1)));
        }

        [Fact]
        public void HeartbeatFindsADeviceThatIsOnlyInTheDatabase()
        {
            // Last updated two days ago and only in the database, never sent by a peer.
            TestDb.AddDevice("P2pServerContext", "0A0B0C0D0E0F", DateTime.Now.AddDays(-2));
            // A second server and peer on their own ports, so the fixture's server plays no part.
            using (var s = new Server())
            using (var p = new Peer(s.Port))
            {
                Assert.Empty(s.Control.DeviceList);
                // The heartbeat answers 3 and pulls the device into the empty DeviceList.
                Assert.Equal(3, Cmd(p.Heartbeat(Utils.ConvertToByte("0A0B0C0D0E0F"))));
                Assert.Equal("0A0B0C0D0E0F", s.Control.DeviceList.Single().PhysicalAddress);
            }
        }

        [Fact]
        public void ConnectRequestSendsEachSideTheOthersAddress()
        {
            Register();
            // The heartbeat gives the server the device's LAN address and port to pass on.
            device.Heartbeat(Peer.Mac);
            using (var client = new Peer(server.Port))
            {
                var data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
                // Unsigned, code 0: a client does not know the device key.
                client.Request(4, Peer.Mac, data);
                var toDevice = device.Receive();
                Assert.Equal(4, Cmd(toDevice));
                // The device is told the client's address at bytes 8–11, its port as an Int32 at
                // 12–15, then the client's 8 data bytes from 16.
                Assert.Equal(new byte[] { 127, 0, 0, 1 }, Part(toDevice, 8, 4));
                Assert.Equal(client.Port, BitConverter.ToInt32(toDevice, 12));
                Assert.Equal(data, Part(toDevice, 16, 8));

                var toClient = client.Receive();
                // The client is told the device's public address and port at 8–15, then its LAN
                // address and local port at 16–23.
                Assert.Equal(new byte[] { 127, 0, 0, 1 }, Part(toClient, 8, 4));
                Assert.Equal(device.Port, BitConverter.ToInt32(toClient, 12));
                Assert.Equal(new byte[] { 192, 168, 1, 20 }, Part(toClient, 16, 4));
                Assert.Equal(4000, BitConverter.ToInt32(toClient, 20));
                // Counted by the server thread, so the test waits for it.
                Assert.True(Server.WaitFor(() => server.Control.Status.ConnectRequest == 1));

                // An all-zero MAC matches no device, and the client gets 16 zero bytes in place of
                // the addresses.
                client.Request(4, new byte[6], data);
                Assert.Equal(new byte[16], Part(client.Receive(), 8, 16));
            }
        }

        [Fact]
        public void ReceivedConnectRequestIsCountedOnlyWithTheDevicesCode()
        {
            Register();
            // Address (4), port (2) and MAC (6) make the 12 bytes the sum covers.
            var body = Peer.Cat(new byte[] { 10, 0, 0, 9 }, BitConverter.GetBytes((ushort)7000), Peer.Mac);
            var sum = Peer.Sum(body, 0, 12);
            // Signed with the wrong key first and with the right one second; the counter reaching
            // exactly 1 shows the first was not counted.
            device.Send(6, Utils.SimGen(sum, Peer.Key + 1), Peer.Cat(body, BitConverter.GetBytes(sum)));
            device.Send(6, Utils.SimGen(sum, Peer.Key), Peer.Cat(body, BitConverter.GetBytes(sum)));
            Assert.True(server.Reported("receive connect request to 10.0.0.9, 7000"));
            Assert.True(Server.WaitFor(() => server.Control.Status.ReceiveConnectRequest == 1));
        }

        [Fact]
        public void TransitRelaysBetweenSoftwareAndDevice()
        {
            Register();
            device.Heartbeat(Peer.Mac);
            using (var software = new Peer(server.Port))
            using (var stranger = new Peer(server.Port))
            {
                // Command 7 from the software side, unsigned, asks for a relay to the device.
                software.Request(7, Peer.Mac, new byte[0]);
                var toDevice = device.Receive();
                // The device is pointed at the server's own transit address, so its later traffic
                // goes through the server.
                Assert.Equal(new byte[] { 127, 0, 0, 1 }, Part(toDevice, 8, 4));
                Assert.Equal(server.Port, BitConverter.ToInt32(toDevice, 12));
                Assert.True(Server.WaitFor(() => server.Control.Status.TransitConnectRequest == 1));

                // The device's own transit connect is signed with its key, and the server reports
                // it by MAC.
                device.Request(5, Peer.Mac, new byte[0], Peer.Key);
                Assert.True(server.Reported("Transit Device A1B2C30DE5F6"));
                // Another peer's connect for the MAC, not signed with the device's key, is not taken.
                stranger.Request(5, Peer.Mac, new byte[0], Peer.Key + 1);
                var hello = Encoding.ASCII.GetBytes("hello device");
                // Once the relay is set up, raw bytes sent to the server are forwarded from
                // software to device and back unchanged.
                software.Udp.Send(hello, hello.Length, new IPEndPoint(IPAddress.Loopback, server.Port));
                Assert.Equal(hello, device.Receive());
                var back = Encoding.ASCII.GetBytes("hello software");
                device.Udp.Send(back, back.Length, new IPEndPoint(IPAddress.Loopback, server.Port));
                Assert.Equal(back, software.Receive());

                stranger.Udp.Send(back, back.Length, new IPEndPoint(IPAddress.Loopback, server.Port));
                // The stranger is part of no relay, so its raw bytes are reported as unknown, with
                // its address and port.
                Assert.True(server.Reported("unknown data from 127.0.0.1," + stranger.Port));
                // Command 9 with a valid frame is reported as an unknown command instead.
                stranger.Send(9, 0, new byte[8]);
                Assert.True(server.Reported("unknown p2p cmd from 127.0.0.1," + stranger.Port));
            }
        }

        [Fact]
        public void RegisterAgainAfterAFailedSaveKeepsTheDevicesNewAddress()
        {
            var guid = Guid.NewGuid();
            device.Hello(2, guid, Peer.Mac);
            var other = new byte[] { 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };
            device.Hello(2, Guid.NewGuid(), other);
            // The other device's row is deleted, so saving its heartbeat fails on the next register.
            using (var db = new P2pServerContext())
                db.Database.ExecuteSqlCommand("DELETE FROM rdp_Device WHERE PhysicalAddress = '0A0B0C0D0E0F'");
            // The other device's heartbeat changes it in memory, but its row no longer exists.
            device.Heartbeat(other);
            // A new socket, so the same GUID and MAC now come from a different port.
            using (var moved = new Peer(server.Port))
            {
                // Register still answers 2, and both the saved row and DeviceList take the new
                // port.
                Assert.Equal(2, Cmd(moved.Hello(2, guid, Peer.Mac)));
                using (var db = new P2pServerContext())
                    Assert.Equal(moved.Port, db.Devices.Find(guid).IpPort);
                Assert.Equal(moved.Port, server.Control.DeviceList.Single(d => d.GDID == guid).IpPort);
            }
        }

        static int? SavedLocalPort()
        {
            using (var db = new P2pServerContext())
                return db.Devices.Single().LocalIpPort;
        }

        [Fact]
        public void ChangedDevicesAreSavedByTheTimerAndOnSave()
        {
            Register();
            device.Heartbeat(Peer.Mac);
            // An explicit save writes the heartbeat's local port 4000.
            server.Control.SaveChanges();
            Assert.Equal(4000, SavedLocalPort());

            // With the timer running at interval 1, the next heartbeat's port 4001 reaches the
            // database within WaitFor's five seconds and no explicit save.
            server.Control.StartSaveDeviceRecords(1);
            device.Heartbeat(Peer.Mac, 4001);
            Assert.True(Server.WaitFor(() => SavedLocalPort() == 4001));
        }

        [Fact]
        public void OfflinePushPostsTheDeviceAndWritesTheLog()
        {
            // A TCP listener on port 0 finds a free port, which is released so HttpListener can
            // take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = string.Format("http://127.0.0.1:{0}/push/", ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();
            using (var push = new HttpListener())
            {
                push.Prefixes.Add(url);
                push.Start();
                Register();
                // The push token is expected to carry this last-seen time.
                var lastSeen = server.Control.DeviceList.Single().LastUpdatedDate;
                server.Control.DeviceOffPushUrl = url;
                // Interval 1, so the device registered just before gets pushed soon as offline.
                server.Control.StartPushDeviceOffMessage(1);

                var request = push.GetContextAsync();
                Assert.True(request.Wait(5000));
                // Parsed by hand: System.Web's parser would put Mono's web configuration in place of App.config.
                var form = new StreamReader(request.Result.Request.InputStream).ReadToEnd().Split('&')
                    .Select(kv => kv.Split('=').Select(x => Uri.UnescapeDataString(x.Replace('+', ' '))).ToArray())
                    .ToDictionary(kv => kv[0], kv => kv[1]);
                // Closing the response lets the server's post finish before the log is checked.
                request.Result.Response.Close();
                Assert.Equal(lastSeen.ToString("yyyy-MM-dd HH:mm:ss"), WebUtils.Decrypt(form["token"]));
                Assert.Contains("\"PhysicalAddress\":\"A1B2C30DE5F6\"", form["id"]);
                // log.txt is relative, so it is looked for in the test's current folder.
                Assert.True(Server.WaitFor(() => File.Exists("log.txt") && File.ReadAllText("log.txt").Contains("A1B2C30DE5F6")));
            }
        }
    }
}
