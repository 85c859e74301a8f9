/*
 * Drives ServerMainForm on the Ui thread by clicking its own buttons and reading its grids and
 * status label, while Peer plays device and client against the port typed into the window. Each
 * test makes fresh databases and shows a new form. Start picks a free port, enters it and clicks
 * Start, and Dispose clicks Stop if the server is still running before closing the form.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Velvebex.P2pServer.View;
using Xunit;

namespace Velvebex.P2pServer.Tests
{
    /// <summary>The window shown under X, driven through its own buttons.</summary>
    public class ServerMainFormTests : IDisposable
    {
        readonly ServerMainForm form;

        public ServerMainFormTests()
        {
            TestDb.Create();
            // The form is made and shown on the Ui thread, so its handle belongs to that message
            // loop.
            form = Ui.Run(() => { var f = new ServerMainForm(); f.Show(); return f; });
        }

        public void Dispose()
        {
            // Stop is enabled only while the server runs, so it is clicked only then.
            if (Ui.Find<Button>(form, "stopButton").Enabled) Ui.Click(form, "stopButton");
            Ui.Run(() => { form.Close(); return 0; });
        }

        int Start()
        {
            // The port is free when checked but is released before Start binds it.
            var port = Server.FreePort();
            Ui.Run(() => Ui.Find<NumericUpDown>(form, "udpPortNumericUpDown").Value = port);
            Ui.Click(form, "startButton");
            return port;
        }

        bool LiveShows(string text)
        {
            // Polls the live grid's text column for about five seconds.
            return Server.WaitFor(() => Ui.Rows(form, "mdoLogDataGridView").Any(r => r.Contains(text)));
        }

        static void Connect(int port)
        {
            using (var device = new Peer(port))
            {
                // Register and heartbeat make the device known and online.
                device.Hello(2, Guid.NewGuid(), Peer.Mac);
                device.Heartbeat(Peer.Mac);
                using (var client = new Peer(port))
                {
                    client.Request(4, Peer.Mac, new byte[8]);
                    // Waiting for the client's reply means the server has handled the request
                    // before Connect returns.
                    client.Receive();
                }
            }
        }

        [Fact]
        public void StartLoadsTheDevicesSeenInTheLastDayAndServesThePort()
        {
            // One device an hour old and one two days old, so only the first falls within a day.
            TestDb.AddDevice("P2pServerContext", "0A0B0C0D0E0F", DateTime.Now.AddHours(-1));
            TestDb.AddDevice("P2pServerContext", "0A0B0C0D0E10", DateTime.Now.AddDays(-2));
            var port = Start();
            Assert.True(LiveShows("P2P Server started, found 1 devies in DB."));
            using (var device = new Peer(port))
                Assert.Equal(1, BitConverter.ToUInt16(device.Hello(1, Guid.Empty, Peer.Mac), 6));
        }

        [Fact]
        public void LiveGridShowsHeartbeats()
        {
            Connect(Start());
            Assert.True(LiveShows("Device A1B2C30DE5F6 at 127.0.0.1"));
        }

        [Fact]
        public void ClearEmptiesTheLiveGrid()
        {
            Start();
            Assert.True(LiveShows("P2P Server started"));
            Ui.Click(form, "clearButton");
            Assert.Empty(Ui.Rows(form, "mdoLogDataGridView"));
        }

        [Fact]
        public void QueryFindsACodeTypedInLowerCase()
        {
            Connect(Start());
            Assert.True(LiveShows("Send info"));
            // Typed in lower case, while the result row shows the MAC in upper case.
            Ui.Run(() => Ui.Find<TextBox>(form, "p2pCodeTextBox").Text = "a1b2c30de5f6");
            Ui.Click(form, "queryButton");
            Assert.Contains(Ui.Rows(form, "queryResultDataGridView"), r => r.Contains("A1B2C30DE5F6"));
        }

        [Fact]
        public void StartAfterStopServesTheNewPort()
        {
            Start();
            Ui.Click(form, "stopButton");
            // A second free port, so the reply proves the restarted server bound the new one.
            var port = Start();
            using (var device = new Peer(port))
                Assert.Equal(1, BitConverter.ToUInt16(device.Hello(1, Guid.Empty, Peer.Mac), 6));
        }

        [Fact]
        public void StatusBeforeStartEndsWithoutAnError()
        {
            var label = Ui.Find<Label>(form, "statusLabel");
            // A marker text, so an empty label afterwards shows that Status cleared it.
            Ui.Run(() => label.Text = "not yet");
            Ui.Click(form, "statusButton");
            Assert.True(Server.WaitFor(() => Ui.Run(() => label.Text) == ""));
        }

        [Fact]
        public void StatusShowsDevicesOnlineTransitAndCounters()
        {
            Connect(Start());
            Ui.Click(form, "statusButton");
            // After Connect: one device, online, no relay, and R:1 for the single connect request.
            Assert.True(Server.WaitFor(() => Ui.Find<Label>(form, "statusLabel").Text.StartsWith("Devices:1, online:1, transit:0, R:1, RR:0, TR:0 at ")));
        }
    }
}
