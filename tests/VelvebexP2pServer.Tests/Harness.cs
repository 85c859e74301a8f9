/*
 * Test scaffolding shared by the three test classes. TestDb gives a test a fresh current folder
 * and runs schema.sql on both named connections. Server runs P2pController's receive loop on a
 * loopback UDP socket in a BackgroundWorker and queues the worker's progress texts so a test can
 * wait for them. Peer plays a device or client software, framing each packet as a 4-byte code, the
 * fixed value 920, a 2-byte command and a body, where the code is Utils.SimGen over a body sum and
 * a key. Ui hosts forms on a dedicated message-loop thread, and tests run one at a time because
 * TestDb changes the process-wide current directory.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Velvebex.P2pServer.Controllers;
using Velvebex.P2pServer.Models;
using Velvebex.P2pServer.Models.DAL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velvebex.P2pServer.Tests
{
    /// <summary>A new folder, made current, holding both databases made from schema.sql.</summary>
    static class TestDb
    {
        /// <summary>
        /// A GUID in the folder name keeps each call's folder apart from earlier ones, and both
        /// connections get the same schema.
        /// </summary>
        public static void Create()
        {
            var dir = Path.Combine(Path.GetTempPath(), "p2ptest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            // schema.sql is read from beside the test assembly, not from the folder just made
            // current, which holds nothing yet.
            var schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            foreach (var name in new[] { "P2pServerContext", "P2pServerS0Context" })
                using (var db = new P2pServerContext(name))
                    db.Database.ExecuteSqlCommand(schema);
        }

        /// <summary>
        /// Inserts a row straight into the named database, bypassing the server, with a new GDID,
        /// the given MAC string, Peer.Key as P2pKey and the given time as both creation and last
        /// update; tests use the time to make a device fresh or stale.
        /// </summary>
        public static void AddDevice(string context, string mac, DateTime lastUpdated)
        {
            using (var db = new P2pServerContext(context))
            {
                db.Devices.Add(new Device { GDID = Guid.NewGuid(), PhysicalAddress = mac, P2pKey = Peer.Key, CreateDate = lastUpdated, LastUpdatedDate = lastUpdated });
                db.SaveChanges();
            }
        }
    }

    /// <summary>P2pController on a UdpClient bound to 127.0.0.1, run by a BackgroundWorker as the window runs it.</summary>
    sealed class Server : IDisposable
    {
        public readonly P2pController Control = new P2pController();
        /// <summary>
        /// Binding to port 0 lets the OS choose a free port, which Port reads back for Peer to
        /// target.
        /// </summary>
        public readonly UdpClient Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly BlockingCollection<string> reports = new BlockingCollection<string>();
        readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        public Server()
        {
            // The server's own socket is its transit address: the transit test expects the device
            // to be told this port.
            Control.TransitServerIpe = new IPEndPoint(IPAddress.Loopback, Port);
            // Every progress text the controller reports is queued here for Reported to consume.
            worker.ProgressChanged += (s, e) => reports.Add((string)e.UserState);
            worker.DoWork += (s, e) =>
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var buffer = new byte[1024];
                // Each Process call gets the shared socket, one reused endpoint, a 1024-byte
                // buffer and the worker for reporting; cancellation is checked only between calls.
                while (!worker.CancellationPending)
                    Control.Process(Udp, remote, buffer, worker);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about 5 seconds, then checks once more, so a condition
        /// that becomes true during the last sleep still counts.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// The port is read while bound and released on dispose, so the caller can hand it to the
        /// window to bind.
        /// </summary>
        public static int FreePort()
        {
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        public int Port { get { return ((IPEndPoint)Udp.Client.LocalEndPoint).Port; } }

        /// <summary>
        /// Takes queued reports in order, discarding those that do not match, so a later call never
        /// sees a report an earlier call passed over; returns false once 5 seconds pass with no new
        /// report.
        /// </summary>
        public bool Reported(string text)
        {
            string report;
            while (reports.TryTake(out report, 5000))
                if (report.Contains(text)) return true;
            return false;
        }

        public void Dispose()
        {
            // Stops the controller's save and push timers before the worker is cancelled and the
            // socket closed.
            Control.StopSaveDeviceRecords();
            Control.StopPushDeviceOffMessage();
            worker.CancelAsync();
            Udp.Close();
        }
    }

    /// <summary>A device or client software on 127.0.0.1 that builds packets as the protocol has them.</summary>
    sealed class Peer : IDisposable
    {
        /// <summary>
        /// Used both to sign packets and as the P2pKey of rows added by TestDb.AddDevice, so
        /// devices put straight into a database accept signed heartbeats.
        /// </summary>
        public const int Key = 12345;
        public static readonly byte[] Mac = { 0xA1, 0xB2, 0xC3, 0x0D, 0xE5, 0xF6 };
        public readonly UdpClient Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly IPEndPoint server;

        public Peer(int serverPort)
        {
            server = new IPEndPoint(IPAddress.Loopback, serverPort);
            // With a 5000 ms timeout, Receive throws a SocketException instead of hanging when the
            // server does not answer.
            Udp.Client.ReceiveTimeout = 5000;
        }

        public int Port { get { return ((IPEndPoint)Udp.Client.LocalEndPoint).Port; } }

        public static uint Sum(byte[] b, int start, int count)
        {
            // Plain sum of count bytes from start, as an unsigned value; bytes 1, 2, 3 give 6.
            return (uint)b.Skip(start).Take(count).Sum(x => x);
        }

        public static byte[] Cat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        public void Send(ushort cmd, uint code, byte[] body)
        {
            // BitConverter writes in machine byte order; the code fills bytes 0–3, 920 bytes 4–5,
            // the command bytes 6–7 and the body starts at byte 8, the offsets the tests read
            // replies at.
            var packet = Cat(BitConverter.GetBytes(code), BitConverter.GetBytes((ushort)920), BitConverter.GetBytes(cmd), body);
            Udp.Send(packet, packet.Length, server);
        }

        public byte[] Receive()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Udp.Receive(ref from);
        }

        public bool Silent()
        {
            // Waits up to 1,000,000 microseconds, one second, and is true only if nothing arrived
            // to read in that time.
            return !Udp.Client.Poll(1000000, SelectMode.SelectRead);
        }

        /// <summary>Init (1) or register (2): GUID, MAC and key, the code over all of them.</summary>
        public byte[] Hello(ushort cmd, Guid guid, byte[] mac, int codeKey = Key)
        {
            // 16 GUID bytes, 6 MAC bytes and 4 key bytes make the 26 bytes the code is computed
            // over.
            var body = Cat(guid.ToByteArray(), mac, BitConverter.GetBytes(Key));
            Send(cmd, Utils.SimGen(Sum(body, 0, 26), codeKey), body);
            return Receive();
        }

        public byte[] Heartbeat(byte[] mac, ushort localPort = 4000, int key = Key)
        {
            var body = Cat(mac, new byte[] { 192, 168, 1, 20 }, BitConverter.GetBytes(localPort));
            Send(3, Utils.SimGen(Sum(body, 0, 12), key), Cat(body, BitConverter.GetBytes(Sum(body, 0, 12))));
            return Receive();
        }

        /// <summary>Connect request (4) or transit (5, 7): the MAC, extra bytes, then their sum, signed with the key if one is given.</summary>
        public void Request(ushort cmd, byte[] mac, byte[] extra, int? key = null)
        {
            var body = Cat(mac, extra);
            var sum = Sum(body, 0, body.Length);
            // Without a key the code is 0; the sum always covers the whole body, whatever length
            // the extra bytes have.
            Send(cmd, key.HasValue ? Utils.SimGen(sum, key.Value) : 0, Cat(body, BitConverter.GetBytes(sum)));
        }

        public void Dispose()
        {
            Udp.Close();
        }
    }

    /// <summary>One STA thread with a message loop, where the window is made and driven.</summary>
    static class Ui
    {
        /// <summary>
        /// Hidden form whose handle lives on the UI thread; it serves only as the Invoke target.
        /// </summary>
        static Form host;

        static Ui()
        {
            // The thread must not touch this class's fields while this constructor runs.
            var ready = new ManualResetEventSlim();
            // The form is passed out through a local because reading or writing host from the new
            // thread would wait on this static constructor, which is itself waiting on ready.
            Form made = null;
            // Reading Handle forces the window to be created on this thread, so Invoke can reach
            // it; Application.Run without a form keeps the loop going for the life of the process.
            var thread = new Thread(() => { made = new Form(); var handle = made.Handle; ready.Set(); Application.Run(); });
            // A background thread does not keep the test process alive after the tests end.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            host = made;
        }

        public static T Run<T>(Func<T> f)
        {
            // Invoke runs f synchronously on the UI thread and returns its result as object, hence
            // the cast.
            return (T)host.Invoke(f);
        }

        public static void Click(Form form, string button)
        {
            // Run needs a result, so the click returns a dummy 0.
            Run(() =>
            {
                // Start shows a debug message box: close every other window while the click runs.
                var closer = new System.Windows.Forms.Timer { Interval = 200 };
                // The timer ticks on the UI thread while a modal box pumps messages, closing every
                // form except the hidden host and the one under test every 200 ms.
                closer.Tick += (s, e) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != host && f != form).ToList()) f.Close(); };
                closer.Start();
                // As a user would, bring up the button's tab first: a button on a hidden tab ignores PerformClick.
                var clicked = (Button)form.Controls.Find(button, true)[0];
                ((TabControl)clicked.Parent.Parent).SelectedTab = (TabPage)clicked.Parent;
                clicked.PerformClick();
                closer.Dispose();
                return 0;
            });
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // Searches all nested controls and takes the first match; a missing name throws an
            // index error.
            return Run(() => (T)form.Controls.Find(name, true)[0]);
        }

        public static string[] Rows(Form form, string grid)
        {
            // Returns column 1 of each row as text; Convert.ToString gives "" for a null cell, so
            // empty rows such as the grid's new-row line are dropped.
            return Run(() => Find<DataGridView>(form, grid).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[1].Value)).Where(v => v != "").ToArray());
        }
    }
}
