/*
 * Runs a UDP peer-to-peer server from a form. A start configures a new P2pController with the
 * transit endpoint and the push URL, starts its timers, binds a UdpClient and passes it to a
 * background worker that calls control.Process in a loop until cancelled. Progress reports come
 * back through AddRowToLogView, which stores each entry in the logs dictionary and the live grid
 * and copies matching entries to the query grid. Stop uses the listener and controller that the
 * last start created, so it needs a start first, and the status button counts the controller's
 * lists on its own worker.
 */
using Velvebex.Common;
using Velvebex.P2pServer.Controllers;
using Velvebex.P2pServer.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

namespace Velvebex.P2pServer.View
{
    public partial class ServerMainForm : Form
    {
        /// <summary>
        /// The socket made by the latest start; the server worker reads from it, and Stop closes
        /// it.
        /// </summary>
        UdpClient listener;
        IPEndPoint remotePoint;
        private List<int> _ports;

        /// <summary>
        /// Rebuilt from the address text box and the port box on each start, then handed to the
        /// controller.
        /// </summary>
        IPEndPoint transitServerIpe;

        private string queryText;
        private bool cmdConnectTest;

        /// <summary>
        /// Null until the first start, and replaced by a new controller on every start; Stop and
        /// the status count both use it.
        /// </summary>
        P2pController control;

        public List<int> Ports
        {
            get { return _ports; }
            set { _ports = value; }
        }

        /// <summary>
        /// Keys are a timestamp plus a running index, so two entries logged within the same clock
        /// tick still get distinct keys; the Query button searches the values.
        /// </summary>
        Dictionary<string, string> logs;
        /// <summary>
        /// get device offline push request url.
        /// </summary>
        string _DeviceOffPushUrl;
        /// <summary>
        /// Read from the app settings on first use and cached, and read again while the cached
        /// value is null or blank.
        /// </summary>
        public string DeviceOffPushUrl
        {
            get
            {
                if (String.IsNullOrWhiteSpace(_DeviceOffPushUrl))
                    _DeviceOffPushUrl = ConfigurationManager.AppSettings["DeviceOffPushUrl"];
                return _DeviceOffPushUrl;
            }
        }

        /// <summary>
        /// The app settings override the designer's defaults; the transit port setting must come
        /// out between 1 and 65535, because assigning a value outside the control's range throws.
        /// </summary>
        public ServerMainForm()
        {
            InitializeComponent();
            _ports = new List<int>();
            remotePoint = new IPEndPoint(IPAddress.Any, 0);
            udpPortNumericUpDown.Value = Utils.P2pServerDefaultPort;
            transitPortNumericUpDown.Value = Convert.ToInt32(ConfigurationManager.AppSettings["P2pTransitServerPort"]);
            transitServerIpTextBox.Text = ConfigurationManager.AppSettings["P2pTransitServerIpAddress"];
            this.Text += String.Format("  v{0}", ServerMainForm.AssemblyVersion);
            logs = new Dictionary<string, string>();
        }

        #region Event handlers
        private void startButton_Click(object sender, EventArgs e)
        {
            StartProcess();
        }

        /// <summary>
        /// Each step comes before the one that needs it: the controller gets its endpoint and push
        /// URL before its timers start, and the socket exists before the worker receives it. A
        /// failure is logged and then thrown again to the caller.
        /// </summary>
        public void StartProcess()
        {
            startButton.Enabled = false;
            stopButton.Enabled = true;
            startToolStripStatusLabel.Text = String.Format("Start at {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Each start appends the current port, and the listener binds the port this start added.
            this.Ports.Add((int)udpPortNumericUpDown.Value);
            try
            {
                control = new P2pController();
                MessageBox.Show("dev,20180721,debug2");

                // IPAddress.Parse throws when the trimmed text is not an IP address, which lands
                // in the catch below before any socket is bound.
                IPAddress ip = IPAddress.Parse(transitServerIpTextBox.Text.Trim());
                int port = (int)this.transitPortNumericUpDown.Value;
                transitServerIpe = new IPEndPoint(ip, port);

                control.TransitServerIpe = transitServerIpe;

                control.DeviceOffPushUrl = DeviceOffPushUrl;

                // The two timers keep running until Stop or the failure path below stops them.
                control.StartPushDeviceOffMessage(3 * 60);
                control.StartSaveDeviceRecords(5);

                // The last element is the port that this start added above.
                listener = new UdpClient(Ports[Ports.Count - 1]);
                this.serverBackgroundWorker.RunWorkerAsync(listener);
                string msg = String.Format("P2P Server started, found {0} devies in DB.", control.DeviceList.Count);
                SysUtils.WriteLog(msg);
                AddRowToLogView(0, msg);
            }
            catch(Exception ex)
            {
                SysUtils.WriteLog(ex.Message + Environment.NewLine + ex.StackTrace);
                AddRowToLogView(0,"Start P2P Server error: " + ex.Message);
                // The timers of a start that failed are stopped, so they do not run beside the next start's.
                if (control != null)
                {
                    control.StopPushDeviceOffMessage();
                    control.StopSaveDeviceRecords();
                }
                throw ex;
            }
        }
        private void ServerMainForm_Load(object sender, EventArgs e)
        {
            statusLabel.Text = String.Empty;
        }

        /// <summary>
        /// CancelAsync only sets a flag, so the loop in the worker ends once its current Process
        /// call returns. Both timers are stopped before SaveChanges writes the controller's state.
        /// </summary>
        private void stopButton_Click(object sender, EventArgs e)
        {
            this.serverBackgroundWorker.CancelAsync();
            this.serverBackgroundWorker.Dispose();
            listener.Close();
            control.StopPushDeviceOffMessage();
            control.StopSaveDeviceRecords();
            control.SaveChanges();
            startButton.Enabled = true;
            stopButton.Enabled = false;
        }
        #endregion

        #region Server handlers
        /// <summary>
        /// One buffer and one endpoint object are reused for every Process call, and cancellation
        /// is checked only between calls.
        /// </summary>
        private void serverBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            UdpClient listener = (UdpClient)e.Argument;
            byte[] buffer = new byte[1024];
            IPEndPoint groupEP = new IPEndPoint(IPAddress.Any, 0);
            BackgroundWorker backgroundWorker = sender as BackgroundWorker;
            while (true)
            {
                //P2P core logic that add device, process packet and etc.
                control.Process(listener, groupEP, buffer, backgroundWorker);

                if (backgroundWorker.CancellationPending == true) return;
            }
        }

        /// <summary>
        /// The version of the running assembly as a four-part string, appended to the window title
        /// in the constructor.
        /// </summary>
        public static string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, the UI thread here, so it
        /// may touch the grids.
        /// </summary>
        private void serverBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            AddRowToLogView(e.ProgressPercentage, e.UserState);
        }

        private void serverBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        #endregion


        static long logsIndex = 0;

        /// <summary>
        /// The stored log is capped by size: once it holds 10000 entries it is emptied before the
        /// next add. The index passes 100000, becomes 100001, and is then reset to 0, so keys use
        /// indexes 0 through 100000.
        /// </summary>
        private void AddRowToLogView(int state, object value)
        {
            if (logs.Count >= 10000) logs.Clear();

            if (logsIndex > 100000) logsIndex = 0;
            logs.Add(String.Format("{0}_{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff"), logsIndex++), value.ToString());

            // The live grid is kept like the query grid: emptied at 1000 rows, the new row selected.
            if (this.mdoLogDataGridView.Rows.Count >= 1000) this.mdoLogDataGridView.Rows.Clear();
            int li = this.mdoLogDataGridView.Rows.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff"), value);
            this.mdoLogDataGridView.Rows[li].Cells[0].Selected = true;

            // Live filtering uses the trimmed text with a case-sensitive Contains; with an empty
            // box nothing is copied to the query grid.
            string queryText = this.p2pCodeTextBox.Text.Trim();
            string logItem = value.ToString();
            if (!String.IsNullOrWhiteSpace(queryText) && logItem.Contains(queryText))
            {
                if (this.queryResultDataGridView.Rows.Count >= 1000) this.queryResultDataGridView.Rows.Clear();
                int ri = this.queryResultDataGridView.Rows.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff"), value);
                this.queryResultDataGridView.Rows[ri].Cells[0].Selected = true;
            }
        }

        private void clearButton_Click(object sender, EventArgs e)
        {
            // The stored entries and the live grid are cleared; the query grid keeps its rows.
            logs.Clear();
            mdoLogDataGridView.Rows.Clear();
        }

        #region transit server handlers
        private void transitServerBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {

        }

        private void transitServerBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            AddRowToLogView(e.ProgressPercentage, e.UserState);
        }

        private void transitServerBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// Rebuilds the query grid from the stored log. The text is uppercased but not trimmed, and
        /// Contains is case-sensitive, so only entries holding that uppercase text match.
        /// </summary>
        private void queryButton_Click(object sender, EventArgs e)
        {
            queryResultDataGridView.Rows.Clear();

            queryText = this.p2pCodeTextBox.Text.ToUpper();
            
            foreach(var v in logs)
            {
                if(v.Value.Contains(queryText))
                    this.queryResultDataGridView.Rows.Add(v.Key, v.Value);
            }
        }

        /// <summary>
        /// A new worker is made on every click, so the count runs off the UI thread and its text is
        /// shown when the worker completes.
        /// </summary>
        private void statusButton_Click(object sender, EventArgs e)
        {
            BackgroundWorker bg = new BackgroundWorker();
            bg.DoWork += new DoWorkEventHandler(statusBackgroundWorker_DoWork);
            bg.RunWorkerCompleted += new RunWorkerCompletedEventHandler(statusBackgroundWorker_RunWorkerCompleted);
            if (!bg.IsBusy) bg.RunWorkerAsync();
        }

        private void statusBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result stays null when no start has happened, so the label then shows no text.
            this.statusLabel.Text = (string)e.Result;
        }

        private void statusBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Before the first start there is no server to report on.
            if (control == null) return;
            int devices = control.DeviceList.Count;
            int online_devices = 0;
            int transits = control.TransitList.Count;
            int online_transits = 0;
            DateTime now = DateTime.Now;
            // The lists are counted under the server's lock, as its receive thread adds to them.
            lock (control.SyncRoot)
            {
                foreach (Device sd in control.DeviceList)
                {
                    TimeSpan ts = now - sd.LastUpdatedDate;
                    // An entry counts as online when it was updated less than 30 minutes ago: one
                    // updated 29.5 minutes ago counts, one updated exactly 30 minutes ago does
                    // not.
                    if (ts.TotalMinutes < 30)
                        online_devices++;
                }
                online_transits = 0;
                foreach (Transit t in control.TransitList)
                {
                    TimeSpan ts = now - t.LastUpdatedDate;
                    if (ts.TotalMinutes < 30)
                        online_transits++;
                }
            }
            // The transit figure in the status text is the online count, not the size of the list.
            transits = online_transits;
            // R, RR and TR are the controller's request counters, read outside the lock.
            string status = String.Format("Devices:{0}, online:{1}, transit:{2}, R:{3}, RR:{4}, TR:{5} at {6}",
                devices, online_devices, transits, control.Status.ConnectRequest, control.Status.ReceiveConnectRequest, control.Status.TransitConnectRequest, now.ToLongTimeString());
            e.Result = status;
        }

        private void cmdConnectTestCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // The box's checked state is copied into a field whenever it changes.
            this.cmdConnectTest = cmdConnectTestCheckBox.Checked;
        }
    }
}
