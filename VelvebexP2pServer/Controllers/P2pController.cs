/*
 * Runs the server side of a UDP peer-to-peer rendezvous and relay. Process reads one datagram and,
 * when bytes 4-5 hold Utils.P2pHead, dispatches on the command word in bytes 6-7; otherwise it
 * forwards the datagram between a client and a device paired in the transit list. Every packet has
 * the same layout: bytes 0-3 hold a value Utils.SimGen derives from a byte-sum checksum and a key,
 * bytes 4-5 the head, bytes 6-7 the command, then a payload and its 32-bit checksum. Devices get a
 * GUID through Init, are stored through InitSave and refresh their endpoints through Notify, which
 * feeds the in-memory device list that the connect and transit handlers read. Two timers run
 * beside the receive path, one saving queued Notify edits and one posting offline notices, and
 * syncRoot plus _lockDb coordinate them.
 */
using Newtonsoft.Json;
using Velvebex.Common;
using Velvebex.P2pServer.Models;
using Velvebex.P2pServer.Models.DAL;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace Velvebex.P2pServer.Controllers
{
    public class P2pController
    {
        /// <summary>
        /// Main Entity Framework context that tracks the devices in _DeviceList. InitDeviceList
        /// disposes and replaces it, so entities loaded earlier are no longer tracked by the new
        /// instance.
        /// </summary>
        private P2pServerContext db;
        /// <summary>
        /// Second context, created once and never replaced. It is used only to look up devices that
        /// ProcCmdNotify cannot find in memory.
        /// </summary>
        private P2pServerContext context;
        /// <summary>
        /// In-memory cache of devices, keyed in practice by PhysicalAddress or GDID. It starts with
        /// the devices seen in the last day and grows as devices are loaded or registered.
        /// </summary>
        private List<Device> _DeviceList;
        /// <summary>
        /// Client/device endpoint pairs used for relaying. There is at most one entry per MAC
        /// string, because both transit handlers update an existing entry before they add a new
        /// one.
        /// </summary>
        private List<Transit> _TransitList;
        private BackgroundWorker serverBackgroundWorker;
        /// <summary>
        /// Endpoint of the transit server that is written into connect instructions. It must be set
        /// before a transit request arrives; otherwise the handler throws and Process reports the
        /// error.
        /// </summary>
        private IPEndPoint transitServerIpe;
        private Status status;
        private System.Timers.Timer pushDeviceOffMessageTimer;
        private System.Timers.Timer saveDeviceTimer;
        /// <summary>
        /// Number of Notify updates marked as modified since the last timed save. The save timer
        /// does nothing while this is zero.
        /// </summary>
        private long needSaveRecordCount = 0;
        /// <summary>
        /// Set while db is being saved or changed. SaveChanges waits on it, the save timer skips
        /// its tick while it is set, and ProcCmdNotify does not mark entities modified while it is
        /// set.
        /// </summary>
        private bool _lockDb;
        private readonly object syncRoot = new object();
        private string _DeviceOffPushUrl;

        /// <summary>
        /// Builds the transit list and both contexts, and loads the device cache. The timers are
        /// not started here; the caller starts them separately.
        /// </summary>
        public P2pController()
        {
            _TransitList = new List<Transit>();
            context = new P2pServerContext();
            InitDeviceList();
            status = new Status();
            _lockDb = false;
        }

        private void InitDeviceList()
        {
            var start = DateTime.Now;
            // The window is one day before now, so a device last updated two days ago is not
            // preloaded and is only found on demand, through context or db.
            var startDate = DateTime.Now.AddDays(-1);
            if (db != null)
                db.Dispose();
            db = new P2pServerContext();
            // Replaces the list reference rather than clearing it. Callers that copied the old
            // list keep stale objects, and entries added to the old list are dropped.
            _DeviceList = db.Devices.Where(x => x.LastUpdatedDate >= startDate).ToList();
            SysUtils.WriteLog(string.Format("InitDeviceList, cost {0}ms", (DateTime.Now - start).TotalMilliseconds));
        }

        public IPEndPoint TransitServerIpe
        {
            set
            {
                transitServerIpe = value;
            }
        }
        public string DeviceOffPushUrl
        {
            get
            {
                return _DeviceOffPushUrl;
            }
            set
            {
                _DeviceOffPushUrl = value;
            }
        }

        public List<Device> DeviceList
        {
            get
            {
                return _DeviceList;
            }
        }

        public List<Transit> TransitList
        {
            get
            {
                return _TransitList;
            }
        }

        public Status Status
        {
            get
            {
                return status;
            }
        }

        /// <summary>
        /// Lock for the device list, the transit list and the database context.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return syncRoot;
            }
        }

        /// <summary>
        /// 保存改变至数据库
        /// </summary>
        public void SaveChanges()
        {
            try
            {
                var start = DateTime.Now;
                // Spins for up to 10 seconds while another save holds _lockDb, then saves anyway.
                // The lock below is what actually serialises access to db.
                while (_lockDb == true)
                {
                    if ((DateTime.Now - start).TotalSeconds > 10)
                    {
                        break;
                    }
                }
                lock (syncRoot)
                    db.SaveChanges();
            }
            catch (Exception ex)
            {
                ExceptionHandle(ex);
            }
        }

        /// <summary>
        /// 推送设备离线消息
        /// </summary>
        /// <param name="timeout">超时时间(秒)</param>
        public void StartPushDeviceOffMessage(int timeout)
        {
            // The interval is given in seconds and converted to milliseconds; for example, 60
            // gives 60000. AutoReset makes the handler run on every interval until
            // StopPushDeviceOffMessage is called.
            pushDeviceOffMessageTimer = new System.Timers.Timer(timeout * 1000);
            pushDeviceOffMessageTimer.AutoReset = true;
            pushDeviceOffMessageTimer.Elapsed += new ElapsedEventHandler(pushDeviceOffMessageTimer_Elapsed);
            pushDeviceOffMessageTimer.Start();
        }

        /// <summary>
        /// 停止推送设备离线消息
        /// </summary>
        public void StopPushDeviceOffMessage()
        {
            if (pushDeviceOffMessageTimer != null)
            {
                pushDeviceOffMessageTimer.Stop();
                pushDeviceOffMessageTimer.Elapsed -= pushDeviceOffMessageTimer_Elapsed;
            }
        }

        /// <summary>
        /// 保存设备信息
        /// </summary>
        /// <param name="elapsed">间隔的时间(秒)</param>
        public void StartSaveDeviceRecords(int elapsed)
        {
            // Same conversion as the offline timer: elapsed is in seconds and the timer interval
            // in milliseconds.
            saveDeviceTimer = new System.Timers.Timer(elapsed * 1000);
            saveDeviceTimer.AutoReset = true;
            saveDeviceTimer.Elapsed += new ElapsedEventHandler(saveDeviceTimer_Elapsed);
            saveDeviceTimer.Start();
        }

        /// <summary>
        /// 停止保存设备信息
        /// </summary>
        public void StopSaveDeviceRecords()
        {
            if (saveDeviceTimer != null)
            {
                saveDeviceTimer.Stop();
                saveDeviceTimer.Elapsed -= saveDeviceTimer_Elapsed;
            }
        }

        /// <summary>
        /// 保存设备信息
        /// </summary>
        private void saveDeviceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // 超时并且处理完成
            if (needSaveRecordCount > 0 && _lockDb == false)
            {
                // Holds syncRoot for the whole save so that Process handlers running under the
                // same lock cannot change tracked entities mid-save. The counter is reset before
                // saving, so Notify updates that arrive afterwards trigger the next tick.
                Monitor.Enter(syncRoot);
                _lockDb = true;
                needSaveRecordCount = 0;
                try
                {
                    bool rebuild;
                    int i = 0;
                    // Runs at most one SaveChanges per tick. Any exception sets i to 1 and the
                    // break below ends the loop, so a failed save is retried only on a later tick
                    // that has a non-zero counter.
                    do
                    {
                        rebuild = false;
                        try
                        {
                            db.SaveChanges();
                        }
                        catch (DbUpdateConcurrencyException ex)
                        {
                            rebuild = true;
                            i++;
                            // Update original values from the database 
                            ex.Entries.ToList().ForEach(entry =>
                            {
                                // Copies the current database row into the entry's original values
                                // so that the next SaveChanges compares against it and overwrites
                                // it. A null result means the row no longer exists.
                                var databaseValues = entry.GetDatabaseValues();
                                if (databaseValues != null)
                                {
                                    entry.OriginalValues.SetValues(databaseValues);
                                    SysUtils.WriteLog("SaveDevice DbUpdateConcurrencyException");
                                }
                                else
                                {
                                    SysUtils.WriteLog("SaveDevice DbUpdateConcurrencyException, GetDatabaseValues NULL");
                                }
                            });
                            ExceptionHandle(ex);
                        }
                        catch (Exception ex)
                        {
                            rebuild = true;
                            i++;
                            ExceptionHandle(ex);
                        }
                        if (i > 0)
                        {
                            break;
                        }
                    }
                    while (rebuild == true);
                }
                catch (Exception ex)
                {
                    ExceptionHandle(ex);
                }
                // Both releases sit after the catch, so they run even when the save failed.
                _lockDb = false;
                Monitor.Exit(syncRoot);
            }
        }
        /// <summary>
        /// Runs on the timer thread. It reports each in-memory device whose last update falls in a
        /// one-interval window that ends one interval ago.
        /// </summary>
        private void pushDeviceOffMessageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timeout = pushDeviceOffMessageTimer.Interval;
            StreamWriter sw = null;
            try
            {
                // The log writer is optional; if the file cannot be opened, sw stays null and
                // notices are pushed without being logged.
                sw = new StreamWriter(Environment.CurrentDirectory + "\\log.txt", true);
            }
            catch
            {
            }
            // With a 60 s interval and a tick at time T, the window is (T-120 s, T-60 s]. A device
            // last seen at T-90 s is reported at this tick and falls outside the next window,
            // (T-60 s, T], so a silent device is normally reported once.
            var start = DateTime.Now.AddMilliseconds(-timeout * 2);
            var end = DateTime.Now.AddMilliseconds(-timeout);
            List<Device> deviceList;
            // The snapshot is taken under the lock because Process handlers add to the device
            // list. The pushes then run outside the lock.
            lock (syncRoot)
                deviceList = DeviceList.Where(x => x.LastUpdatedDate > start && x.LastUpdatedDate <= (end)).ToList();

            if (deviceList.Count > 0)
            {
                try
                {
                    // Pushes run in parallel, so each log write locks the shared StreamWriter. An
                    // exception thrown from any push is caught here and logged.
                    deviceList.AsParallel().ForAll(d => PushDeviceOffMessage(d, timeout, sw));
                }
                catch (Exception ex)
                {
                    ExceptionHandle(ex);
                }
            }
            if (sw != null)
            {
                try
                {
                    sw.Flush();
                    sw.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 推送设备离线消息
        /// </summary>
        private void PushDeviceOffMessage(Device d, double timeout, StreamWriter sw)
        {
            var dt = DateTime.Now;
            var ts = dt - d.LastUpdatedDate;
            var log = string.Format("{0} {1} - {2} = {3:N3}mins", d.PhysicalAddress, dt.ToString("yyyy-MM-dd HH:mm:ss"), d.LastUpdatedDate.ToString("yyyy-MM-dd HH:mm:ss"), ts.TotalMinutes);
            // Each line records the MAC, the current time, the last update time and the gap in
            // minutes.
            if (sw != null)
                lock (sw)
                    sw.WriteLine(string.Format("{0} {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), log));
            PushDeviceOffMessage(d);
        }

        /// <summary>
        /// Posts one form to DeviceOffPushUrl with two fields: "token", which is WebUtils.Encrypt
        /// of the last update time, and "id", which is the device serialised as JSON. A failed post
        /// is only logged, and nothing retries it.
        /// </summary>
        private void PushDeviceOffMessage(Device d)
        {
            var wc = new WebClient();
            wc.Credentials = CredentialCache.DefaultCredentials;
            wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("token", WebUtils.Encrypt(d.LastUpdatedDate.ToString("yyyy-MM-dd HH:mm:ss")));
            JsonSerializerSettings js = new JsonSerializerSettings();
            // Serialises dates in local time, so the JSON times match the local-time token.
            js.DateTimeZoneHandling = DateTimeZoneHandling.Local;
            var json = JsonConvert.SerializeObject(d, js);
            nvc.Add("id", json);
            try
            {
                wc.UploadValues(this.DeviceOffPushUrl, nvc);
            }
            catch (Exception ex)
            {
                SysUtils.WriteLog(ex.Message + Environment.NewLine + ex.StackTrace);
            }
            wc.Dispose();
        }

        /// <summary>
        /// Handles exactly one datagram per call. It blocks in Receive, so the buffer and endpoint
        /// passed in are only placeholders. The worker is kept so that the handlers can report
        /// progress.
        /// </summary>
        public void Process(UdpClient udp, IPEndPoint remoteIpe, byte[] buffer, BackgroundWorker worker)
        {
            serverBackgroundWorker = worker;

            try
            {
                buffer = udp.Receive(ref remoteIpe);
                ushort head = 0;
                // Short datagrams get head 0 and take the relay branch. For example, a 5-byte
                // packet never reaches the command handlers.
                if (buffer.Length >= 6)
                    head = BitConverter.ToUInt16(buffer, 4);
                ushort cmd = 0;
                if (buffer.Length >= 8)
                    cmd = BitConverter.ToUInt16(buffer, 6);
                // Init, ConnectRequest and ReceiveConnectRequest run without syncRoot. InitSave,
                // Notify and both transit commands take it because they add to or modify the
                // shared lists and db.
                if (head == Utils.P2pHead)
                {
                    if (cmd == Utils.P2pCmdInit)
                    {
                        ProcCmdInit(udp, remoteIpe, buffer);
                    }
                    else if (cmd == Utils.P2pCmdInitSave)
                    {
                        lock (syncRoot)
                            ProcCmdInitSave(udp, remoteIpe, buffer);
                    }
                    else if (cmd == Utils.P2pCmdNotify)
                    {
                        lock (syncRoot)
                            ProcCmdNotify(udp, remoteIpe, buffer);
                    }
                    else if (cmd == Utils.P2pCmdConnectRequest)
                    {
                        ProcCmdConnectRequest(udp, remoteIpe, buffer);
                    }
                    else if (cmd == Utils.P2pCmdReceiveConnectRequest)
                    {
                        // 接收设备发起网络发现的命令
                        ProcCmdReceiveConnectRequest(udp, remoteIpe, buffer);
                    }
                    else if (cmd == Utils.P2pCmdTransitConnectRequest)
                    {
                        // Software发送连接转发服务器
                        lock (syncRoot)
                            ProcCmdTransitConnectRequest(udp, remoteIpe, buffer);
                    }
                    else if (cmd == Utils.P2pCmdConnect)
                    {
                        // 设备向服务端连接
                        lock (syncRoot)
                            ProcCmdTransitDeviceConnect(udp, remoteIpe, buffer);
                    }
                    else
                    {
                        // The packet had the right head but an unrecognised command. It is
                        // reported and dropped.
                        worker.ReportProgress(0, string.Format("unknown p2p cmd from {0},{1}", remoteIpe.Address.ToString(), remoteIpe.Port));
                    }
                }
                else
                {
                    // 转发客户软件与设备之间的通讯
                    var transit = _TransitList.Find(item => item.RemoteEndPoint.Address.ToString() == remoteIpe.Address.ToString() && item.RemoteEndPoint.Port == remoteIpe.Port);
                    if (transit != null && transit.RemoteEndPoint.Address.ToString() == remoteIpe.Address.ToString() && transit.RemoteEndPoint.Port == remoteIpe.Port)
                    {
                        if (transit.DeviceEndPoint == null)
                        {
                            worker.ReportProgress(0, string.Format("Transit Device {0}, not found Device EndPoint.", transit.PhysicalAddress));
                        }
                        else
                        {
                            worker.ReportProgress(0, string.Format("Device {0}, Data from Software({1}, {2}) to Device({3}, {4})", transit.PhysicalAddress, remoteIpe.Address.ToString(), remoteIpe.Port, transit.DeviceEndPoint.Address.ToString(), transit.DeviceEndPoint.Port));
                            udp.Send(buffer, buffer.Length, transit.DeviceEndPoint);
                        }
                    }
                    else
                    {
                        // Reverse direction: a sender that matches a device endpoint has its
                        // datagram forwarded to the paired client.
                        transit = _TransitList.Find(item => item.DeviceEndPoint.Address.ToString() == remoteIpe.Address.ToString() && item.DeviceEndPoint.Port == remoteIpe.Port);
                        if (transit != null && transit.DeviceEndPoint.Address.ToString() == remoteIpe.Address.ToString() && transit.DeviceEndPoint.Port == remoteIpe.Port)
                        {
                            worker.ReportProgress(0, string.Format("Device {0}, Data from Device({1}, {2}) to Software({3}, {4})", transit.PhysicalAddress, remoteIpe.Address.ToString(), remoteIpe.Port, transit.RemoteEndPoint.Address.ToString(), transit.RemoteEndPoint.Port));
                            udp.Send(buffer, buffer.Length, transit.RemoteEndPoint);
                        }
                        else
                        {
                            worker.ReportProgress(0, string.Format("unknown data from {0},{1}", remoteIpe.Address.ToString(), remoteIpe.Port));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in a handler, such as an index error from a truncated packet or an
                // unset P2pKey, ends up here. It is reported together with the sender's address.
                var log = string.Format("ex: {0}{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);
                if (remoteIpe != null)
                {
                    log = string.Format("ex at {0}, {1}: {2}{3}{4}", remoteIpe.Address.ToString(), remoteIpe.Port, ex.Message, Environment.NewLine, ex.StackTrace);
                }
                worker.ReportProgress(0, log);
            }
        }

        /// <summary>
        /// 请求连接转发服务器
        /// </summary>
        private void ProcCmdTransitConnectRequest(UdpClient udp, IPEndPoint remoteIpe, byte[] buffer)
        {
            // Client request to be relayed. The payload is the device MAC in bytes 8-13 and its
            // byte sum in bytes 14-17. For example, the MAC bytes 01 02 03 04 05 06 must carry
            // checksum 21. Only this sum is compared; there is no keyed value.
            uint cs = 0;
            for (int i = 0; i < 6; i++)
            {
                cs += buffer[8 + i];
            }
            uint cs2 = BitConverter.ToUInt32(buffer, 14);
            if (cs == cs2)
            {
                byte[] MacByte = new byte[6];
                Array.Copy(buffer, 8, MacByte, 0, 6);
                var macString = Utils.ConvertToString(MacByte);
                IPAddress ip = IPAddress.Any;
                int port = 0;
                IPEndPoint deviceIpe = new IPEndPoint(IPAddress.Any, 0);
                uint rc = 0;
                var transit = _TransitList.Find(item => item.PhysicalAddress == macString);
                if (transit != null && transit.PhysicalAddress == macString)
                {
                    transit.RemoteEndPoint = remoteIpe;
                    transit.LastUpdatedDate = DateTime.Now;
                    if (transit.DeviceEndPoint == null)
                        transit.DeviceEndPoint = new IPEndPoint(IPAddress.Any, 0);
                }
                else
                {
                    transit = new Transit();
                    transit.PhysicalAddress = macString;
                    transit.RemoteEndPoint = remoteIpe;
                    transit.LastUpdatedDate = DateTime.Now;
                    if (transit.DeviceEndPoint == null)
                        transit.DeviceEndPoint = new IPEndPoint(IPAddress.Any, 0);

                    _TransitList.Add(transit);
                }
                // The device is told to reach the transit server only if it is cached. Otherwise
                // the pair is kept and nothing is sent.
                var device = _DeviceList.Find(item => item.PhysicalAddress == macString);
                if (device != null && device.PhysicalAddress == macString)
                {
                    // The last public endpoint reported by the device through Notify or InitSave.
                    // A missing port becomes 0.
                    ip = IPAddress.Parse(device.IpAddress);
                    port = device.IpPort ?? 0;
                    deviceIpe = new IPEndPoint(ip, port);
                    transit.DeviceEndPoint = deviceIpe;
                    // GetBytes(int) writes 4 bytes in machine order, which is little-endian on
                    // x86. For example, port 5000 becomes 88 13 00 00.
                    byte[] transitIp = transitServerIpe.Address.GetAddressBytes();
                    byte[] transitPort = BitConverter.GetBytes(transitServerIpe.Port);
                    // A 28-byte ConnectRequest is sent to the device. Bytes 8-15 and 16-23 both
                    // carry the transit server's IP and port, because the same layout as
                    // ProcCmdConnectRequest is used there for two candidate addresses.
                    byte[] ot = new byte[28];
                    Array.Copy(transitIp, 0, ot, 8, 4);
                    Array.Copy(transitPort, 0, ot, 12, 4);
                    Array.Copy(transitIp, 0, ot, 16, 4);
                    Array.Copy(transitPort, 0, ot, 20, 4);
                    // The checksum covers the 16 payload bytes. SimGen then combines it with the
                    // device's own key, so the device can check that the packet came from a server
                    // that knows its key.
                    cs = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        cs += ot[8 + i];
                    }
                    rc = Utils.SimGen(cs, device.P2pKey.Value);
                    Array.Copy(BitConverter.GetBytes(rc), 0, ot, 0, 4);
                    Array.Copy(BitConverter.GetBytes(Utils.P2pHead), 0, ot, 4, 2);
                    Array.Copy(BitConverter.GetBytes(Utils.P2pCmdConnectRequest), 0, ot, 6, 2);
                    Array.Copy(BitConverter.GetBytes(cs), 0, ot, 24, 4);
                    {
                        udp.Send(ot, ot.Length, deviceIpe);
                        serverBackgroundWorker.ReportProgress(0, string.Format("Transit request from {0}, {1} to {2} at {3}, {4}", remoteIpe.Address.ToString(), remoteIpe.Port, macString, deviceIpe.Address.ToString(), deviceIpe.Port));
                        status.TransitConnectRequest++;
                    }
                }
            }
        }

        /// <summary>
        /// 接收设备发起网络发现的命令
        /// </summary>
        private void ProcCmdReceiveConnectRequest(UdpClient udp, IPEndPoint remoteIpe, byte[] buffer)
        {
            // Device report. The payload is a destination IP in bytes 8-11, a 2-byte port in bytes
            // 12-13 and the MAC in bytes 14-19. The sum of bytes 8-19 is in bytes 20-23, and bytes
            // 0-3 must equal SimGen of that sum and the device key.
            uint _rc = BitConverter.ToUInt32(buffer, 0);
            uint cs = 0;
            for (int i = 0; i < 12; i++)
            {
                cs += buffer[8 + i];
            }
            uint cs2 = BitConverter.ToUInt32(buffer, 20);
            if (cs == cs2)
            {
                byte[] mac = new byte[6];
                byte[] ip = new byte[4];
                Array.Copy(buffer, 8, ip, 0, 4);
                IPEndPoint dstIpe = new IPEndPoint(new IPAddress(ip), BitConverter.ToUInt16(buffer, 12));
                Array.Copy(buffer, 14, mac, 0, 6);
                var macString = Utils.ConvertToString(mac);
                var device = _DeviceList.Find(item => item.PhysicalAddress == macString);
                if (device != null && device.PhysicalAddress == macString)
                {
                    // The check is made against the cached device's key. Unknown MACs and
                    // mismatches are dropped without a reply.
                    cs2 = Utils.SimGen(cs, device.P2pKey.Value);
                    if (cs2 == _rc)
                    {
                        // 接收到数据的验证是正确的
                        device.LastUpdatedDate = DateTime.Now;
                        // Only the in-memory time is refreshed here. The entity is not marked
                        // modified and the save counter is not touched, so this refresh is written
                        // only if a later save includes it.
                        serverBackgroundWorker.ReportProgress(0, string.Format("Device {0} at {1}, {2} receive connect request to {3}, {4}", macString, remoteIpe.Address.ToString(), remoteIpe.Port, dstIpe.Address.ToString(), dstIpe.Port));
                        status.ReceiveConnectRequest++;
                    }
                }
            }
        }

        /// <summary>
        /// 接收客户发起连接设备的命令
        /// </summary>
        private void ProcCmdConnectRequest(UdpClient udp, IPEndPoint remoteIpe, byte[] buffer)
        {
            // Client asks for a device's addresses. The payload is the MAC in bytes 8-13 and 8
            // further bytes in bytes 14-21, with their sum in bytes 22-25. Only the checksum is
            // compared.
            uint _rc = 0;
            uint cs = 0;
            for (int i = 0; i < 14; i++)
            {
                cs += buffer[8 + i];
            }
            uint cs2 = BitConverter.ToUInt32(buffer, 22);
            if (cs == cs2)
            {
                byte[] mac = new byte[6];
                byte[] ip = new byte[4];
                byte[] port = new byte[4];
                byte[] lip = new byte[4];
                byte[] lport = new byte[4];
                byte[] rip = new byte[4];
                byte[] rport = new byte[4];
                IPAddress peerip = IPAddress.Any;
                int peerport = 0;
                IPEndPoint peerdstIpe = new IPEndPoint(IPAddress.Any, 0);
                IPAddress localip = IPAddress.Any;
                int localport = 0;
                IPEndPoint localdstIpe = new IPEndPoint(IPAddress.Any, 0);
                // The zeroed 4-byte arrays above are the defaults that reach the client when the
                // MAC is not cached.
                Array.Copy(buffer, 8, mac, 0, 6);
                var macString = Utils.ConvertToString(mac);
                var device = _DeviceList.Find(item => item.PhysicalAddress == macString);
                if (device != null && device.PhysicalAddress == macString)
                {
                    // An unparsable public address throws here, so nothing is sent to either side.
                    // An unparsable local address instead falls back to 0.0.0.0.
                    peerip = IPAddress.Parse(device.IpAddress);
                    peerport = device.IpPort ?? 0;
                    peerdstIpe = new IPEndPoint(peerip, peerport);
                    if (!string.IsNullOrWhiteSpace(device.LocalIpAddress))
                    {
                        try
                        {
                            localip = IPAddress.Parse(device.LocalIpAddress);
                        }
                        catch { }
                    }
                    localport = device.LocalIpPort ?? 0;
                    localdstIpe = new IPEndPoint(localip, localport);
                    lip = localip.GetAddressBytes();
                    lport = BitConverter.GetBytes(localport);
                    ip = peerip.GetAddressBytes();
                    port = BitConverter.GetBytes(peerport);
                    rip = remoteIpe.Address.GetAddressBytes();
                    rport = BitConverter.GetBytes(remoteIpe.Port);

                    // The packet to the device holds the client's public IP in bytes 8-11, its
                    // port in bytes 12-15 and the client's 8 extra bytes copied unchanged into
                    // bytes 16-23, so both peers learn where to send.
                    byte[] rt = new byte[28];
                    Array.Copy(rip, 0, rt, 8, 4);
                    Array.Copy(rport, 0, rt, 12, 4);
                    Array.Copy(buffer, 14, rt, 16, 8);
                    cs = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        cs += rt[8 + i];
                    }
                    _rc = Utils.SimGen(cs, device.P2pKey.Value);
                    Array.Copy(BitConverter.GetBytes(_rc), 0, rt, 0, 4);
                    Array.Copy(BitConverter.GetBytes(Utils.P2pHead), 0, rt, 4, 2);
                    Array.Copy(BitConverter.GetBytes(Utils.P2pCmdConnectRequest), 0, rt, 6, 2);
                    Array.Copy(BitConverter.GetBytes(cs), 0, rt, 24, 4);
                    {
                        // The one-pass loop sends each packet exactly once.
                        for (int i = 0; i < 1; i++)
                        {
                            udp.Send(rt, rt.Length, peerdstIpe);
                        }
                        serverBackgroundWorker.ReportProgress(0, string.Format("Send info({0}, {1}) to {2} at {3}, {4}", remoteIpe.Address.ToString(), remoteIpe.Port, macString, peerdstIpe.Address.ToString(), peerdstIpe.Port));
                    }
                }
                // The reply to the client has the device's public IP and port in bytes 8-15 and
                // its local IP and port in bytes 16-23, so the client can try either path. It is
                // sent whether or not the device was found.
                byte[] rt2 = new byte[28];
                Array.Copy(ip, 0, rt2, 8, 4);
                Array.Copy(port, 0, rt2, 12, 4);
                Array.Copy(lip, 0, rt2, 16, 4);
                Array.Copy(lport, 0, rt2, 20, 4);
                cs = 0;
                for (int i = 0; i < 16; i++)
                {
                    cs += rt2[8 + i];
                }
                // Bytes 0-3 reuse the keyed value computed for the device packet, or 0 if the
                // device is unknown. For an unknown MAC the whole payload, its checksum and bytes
                // 0-3 are all zero.
                Array.Copy(BitConverter.GetBytes(_rc), 0, rt2, 0, 4);
                Array.Copy(BitConverter.GetBytes(Utils.P2pHead), 0, rt2, 4, 2);
                Array.Copy(BitConverter.GetBytes(Utils.P2pCmdConnectRequest), 0, rt2, 6, 2);
                Array.Copy(BitConverter.GetBytes(cs), 0, rt2, 24, 4);
                {
                    for (int i = 0; i < 1; i++)
                    {
                        udp.Send(rt2, rt2.Length, remoteIpe);
                    }
                    serverBackgroundWorker.ReportProgress(0, string.Format("Send {0} at {1}, {2} or {3}, {4} to {5}, {6}", macString, peerip.ToString(), peerport, localip.ToString(), localport, remoteIpe.Address.ToString(), remoteIpe.Port));
                    status.ConnectRequest++;
                }
            }
        }

        /// <summary>
        /// Logs the exception and up to two levels of inner exceptions. Deeper causes are not
        /// logged.
        /// </summary>
        private void ExceptionHandle(Exception ex)
        {
            SysUtils.WriteLog(ex.Message + Environment.NewLine + ex.Source + Environment.NewLine + ex.StackTrace);
            if (ex.InnerException != null)
            {
                SysUtils.WriteLog(ex.InnerException.Message + Environment.NewLine + ex.InnerException.StackTrace);
                if (ex.InnerException.InnerException != null)
                {
                    SysUtils.WriteLog(ex.InnerException.InnerException.Message + Environment.NewLine + ex.InnerException.InnerException.StackTrace);
                }
            }
        }
        /// <summary>
        /// Device heartbeat. The payload is the MAC in bytes 8-13, the local IPv4 address in bytes
        /// 14-17 and the local port in bytes 18-19, with the sum of bytes 8-19 in bytes 20-23.
        /// </summary>
        private void ProcCmdNotify(UdpClient udp, IPEndPoint remoteIpe, byte[] buffer)
        {
            uint cs = 0;
            for (int i = 0; i < 12; i++)
            {
                cs += buffer[8 + i];
            }
            uint cs2 = BitConverter.ToUInt32(buffer, 20);
            if (cs == cs2)
            {
                byte[] mac = new byte[6];
                Array.Copy(buffer, 8, mac, 0, 6);
                byte[] ip = new byte[4];
                Array.Copy(buffer, 14, ip, 0, 4);
                var macString = Utils.ConvertToString(mac);
                uint _rc = 0;
                bool result = false;
                Device d = null;
                try
                {
                    // Looks in the cache first. A device older than the one-day preload is fetched
                    // through the second context and added to the cache, so later heartbeats find
                    // it in memory.
                    d = _DeviceList.Find(item => item.PhysicalAddress == macString);
                    if (d == null)
                    {
                        var dstart = DateTime.Now;
                        d = context.Devices.FirstOrDefault(item => item.PhysicalAddress == macString);
                        if (d != null)
                        {
                            SysUtils.WriteLog(string.Format("Find {0}, result {1} in DB, cost {2}ms", macString, d.PhysicalAddress, (DateTime.Now - dstart).TotalMilliseconds));
                            result = true;
                            _DeviceList.Add(d);
                            SysUtils.WriteLog(string.Format("Add {0}, result {1}", macString, d.PhysicalAddress));
                        }
                    }
                    else
                    {
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandle(ex);
                }
                // An unknown MAC or a failed lookup leaves result false, and the device is asked
                // to register again.
                if (result)
                {
                    _rc = BitConverter.ToUInt32(buffer, 0);
                    // P2pKey.Value throws if the stored key is null. The exception propagates to
                    // Process.
                    cs2 = Utils.SimGen(cs, d.P2pKey.Value);
                    if (cs2 == _rc)
                    {
                        // 接收到数据的验证是正确的
                        d.LastUpdatedDate = DateTime.Now;
                        // The public endpoint is the address the datagram actually came from,
                        // which can differ from the local address the device reports when it is
                        // behind NAT.
                        d.IpAddress = remoteIpe.Address.ToString();
                        d.IpPort = remoteIpe.Port;
                        d.LocalIpAddress = new IPAddress(ip).ToString();
                        d.LocalIpPort = BitConverter.ToUInt16(buffer, 18);
                        serverBackgroundWorker.ReportProgress(0, string.Format("Device {0} at {1}, {2} or {3}, {4}, p2pKey={5}, encode={6}", d.PhysicalAddress, d.IpAddress, d.IpPort, d.LocalIpAddress, d.LocalIpPort, (uint)d.P2pKey.Value, _rc));
                        // While another save holds _lockDb, the entity is not attached as
                        // modified. The counter still increases, so the next timer tick runs a
                        // save.
                        if (_lockDb == false)
                            db.Entry(d).State = EntityState.Modified;
                        needSaveRecordCount++;
                        // The 18-byte reply carries the server's local time in bytes 8-13 as year
                        // minus 2000, month, day, hour, minute and second, one byte each. Their
                        // sum is in bytes 14-17, and bytes 0-3 are keyed with the device key.
                        byte[] rt = new byte[18];
                        var t = new byte[] { (byte)(DateTime.Now.Year - 2000), (byte)(DateTime.Now.Month), (byte)(DateTime.Now.Day), (byte)(DateTime.Now.Hour), (byte)(DateTime.Now.Minute), (byte)(DateTime.Now.Second) };
                        Array.Copy(t, 0, rt, 8, 6);
                        cs = 0;
                        for (int i = 0; i < 6; i++)
                        {
                            cs += rt[8 + i];
                        }
                        _rc = Utils.SimGen(cs, d.P2pKey.Value);
                        Array.Copy(BitConverter.GetBytes(_rc), 0, rt, 0, 4);
                        Array.Copy(BitConverter.GetBytes(Utils.P2pHead), 0, rt, 4, 2);
                        Array.Copy(BitConverter.GetBytes(Utils.P2pCmdNotify), 0, rt, 6, 2);
                        Array.Copy(BitConverter.GetBytes(cs), 0, rt, 14, 4);
                        {
                            for (int i = 0; i < 1; i++)
                            {
                                udp.Send(rt, rt.Length, remoteIpe);
                            }
                        }
                    }
                    else
                    {
                        // On a keyed-value mismatch, the packet is logged as comma-separated
                        // two-digit hex and the device is told to register again.
                        serverBackgroundWorker.ReportProgress(0, string.Format("Device {0} at {1}, {2}, p2pKey={3}, encode={4}, checkSum={5}, checkSum false.", macString, remoteIpe.Address.ToString(), remoteIpe.Port, (uint)d.P2pKey.Value, _rc, cs2));
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < buffer.Length; i++)
                        {
                            sb.AppendFormat("{0},", buffer[i].ToString("X").PadLeft(2, '0'));
                        }
                        SysUtils.WriteLog(sb.ToString());
                        SendRegCmd(udp, remoteIpe, buffer);
                    }
                }
                else
                {
                    SendRegCmd(udp, remoteIpe, buffer);
                }
            }
        }

        /// <summary>
        /// 要求mac地址重新注册
        /// </summary>
        private void SendRegCmd(UdpClient udp, IPEndPoint remoteIpe, byte[] buffer)
        {
            // Echoes the MAC from request bytes 8-13 back in the reply.
            byte[] mac = new byte[6];
            Array.Copy(buffer, 8, mac, 0, 6);
            var macString = Utils.ConvertToString(mac);
            uint _rc = 0;

            byte[] rt = new byte[18];
            Array.Copy(mac, 0, rt, 8, 6);
            uint cs = 0;
            for (int i = 0; i < 6; i++)
            {
                cs += rt[8 + i];
            }
            // The device's own key is unknown or did not match, so the reply is keyed with
            // Utils.P2pRegKey.
            _rc = Utils.SimGen(cs, Utils.P2pRegKey);
            Array.Copy(BitConverter.GetBytes(_rc), 0, rt, 0, 4);
            Array.Copy(BitConverter.GetBytes(Utils.P2pHead), 0, rt, 4, 2);
            Array.Copy(BitConverter.GetBytes(Utils.P2pCmdReg), 0, rt, 6, 2);
            Array.Copy(BitConverter.GetBytes(cs), 0, rt, 14, 4);
            serverBackgroundWorker.ReportProgress(0, string.Format("Send Reg cmd to Device {0} at {1}, {2}", macString, remoteIpe.Address.ToString(), remoteIpe.Port));
            for (int i = 0; i < 1; i++)
            {
                udp.Send(rt, rt.Length, remoteIpe);
            }
        }

        /// <summary>
        /// Shared by all calls. It supplies random replacement MAC bytes.
        /// </summary>
        private static Random random = new Random();
        /// <summary>
        /// Registers or updates a device and replies with the MAC it must use from now on, which
        /// can differ from the MAC it sent.
        /// </summary>
        private void ProcCmdInitSave(UdpClient udp, IPEndPoint remoteIpe, byte[] buffer)
        {
            // Bytes 8-23 hold the GUID, bytes 24-29 the MAC and bytes 30-33 the key, and the
            // checksum covers all 26 bytes. The keyed value is checked with the key carried in the
            // same packet, because the device may be new.
            uint _rc = BitConverter.ToUInt32(buffer, 0);
            uint cs = 0;
            for (int i = 0; i < 26; i++)
            {
                cs += buffer[8 + i];
            }
            int p2pKey = BitConverter.ToInt32(buffer, 30);
            uint cs2 = Utils.SimGen(cs, p2pKey);
            if (cs2 == _rc)
            {
                byte[] guidBytes = new byte[Utils.P2pGuidLength];
                Array.Copy(buffer, 8, guidBytes, 0, Utils.P2pGuidLength);
                var guid = new Guid(guidBytes);
                // An empty GUID means the device skipped Init. The packet is dropped without a
                // reply.
                if (guid == Guid.Empty)
                {
                    return;
                }
                byte[] mac = new byte[6];
                Array.Copy(buffer, 24, mac, 0, 6);
                var macString = Utils.ConvertToString(mac);


                // A short-lived context is used so that the MAC check does not add tracked
                // entities to db.
                using (var db = new P2pServerContext())
                {
                    // repeat mac
                    var query = db.Devices.Where(d => d.PhysicalAddress == macString && d.GDID != guid);
                    // If another GUID already owns this MAC, bytes 3-5 are replaced with random
                    // bytes until no stored device has the result. For example, 00 11 22 33 44 55
                    // might become 00 11 22 A7 0C 9E.
                    while (query.Count() > 0)
                    {
                        byte[] rb = new byte[3];
                        random.NextBytes(rb);
                        Array.Copy(rb, 0, mac, 3, 3);
                        macString = Utils.ConvertToString(mac);
                        query = db.Devices.Where(d => d.PhysicalAddress == macString);
                    }
                }

                // The GUID is looked up first in the cache, then through db, and a new Device is
                // created only if both miss. Re-registering with a known GUID therefore updates
                // the existing row.
                var device = _DeviceList.Find(x => x.GDID == guid);
                if (device == null)
                {
                    _lockDb = true;
                    device = db.Devices.Find(guid);
                    _lockDb = false;
                }
                if (device == null)
                {
                    _lockDb = true;
                    device = new Device();
                    device.GDID = guid;
                    device.CreateDate = DateTime.Now;
                    db.Devices.Add(device);
                    SysUtils.WriteLog(string.Format("New Device Add {0}, {1}", macString, guid));
                    _lockDb = false;
                }
                // These fields overwrite whatever was stored, including the key, so the most
                // recent InitSave decides the key used to check later packets.
                device.PhysicalAddress = macString;
                device.P2pKey = p2pKey;
                device.LastUpdatedDate = DateTime.Now;
                device.IpPort = remoteIpe.Port;
                device.IpAddress = remoteIpe.Address.ToString();

                // The device goes into the cache whether it was found, loaded or newly created,
                // unless it is already there.
                var _dev = _DeviceList.Find(x => x.GDID == device.GDID);
                if (_dev == null)
                {
                    _DeviceList.Add(device);
                }

                try
                {
                    // 防止数据库中的记录数据错误(再更新)
                    var saved = false;
                    var rebuild = false;
                    var i = 0;
                    // Tries one save. After any failure it reloads the cache and db, reattaches
                    // the device through AddOrUpdateReloadedDevice and saves once more. The break
                    // then ends the loop whatever the outcome.
                    do
                    {
                        rebuild = false;
                        try
                        {
                            _lockDb = true;
                            db.SaveChanges();
                            _lockDb = false;
                            saved = true;
                        }
                        catch (DbUpdateConcurrencyException)
                        {
                            rebuild = true;
                            i++;
                            // 出错后间不再直接执行FirstOrDefault
                            try
                            {
                                // This replaces db, so the device object no longer belongs to any
                                // live context, and the reload can drop cache entries that are not
                                // yet saved.
                                InitDeviceList();
                                _lockDb = true;
                                device = AddOrUpdateReloadedDevice(device);
                                db.SaveChanges();
                                _lockDb = false;
                                saved = true;
                            }
                            catch (Exception ex)
                            {
                                _lockDb = false;
                                ExceptionHandle(ex);
                            }
                        }
                        catch (Exception)
                        {
                            rebuild = true;
                            i++;
                            // 出错后间不再直接执行FirstOrDefault
                            try
                            {
                                InitDeviceList();
                                _lockDb = true;
                                device = AddOrUpdateReloadedDevice(device);
                                db.SaveChanges();
                                _lockDb = false;
                                saved = true;
                            }
                            catch (Exception ex)
                            {
                                _lockDb = false;
                                ExceptionHandle(ex);
                            }
                        }
                        if (i > 0)
                        {
                            break;
                        }
                    }
                    while (rebuild == true);
                    if (saved)
                    {
                        SysUtils.WriteLog(string.Format("New Device Add {0}, {1}, Success. at {2}, port:{3}, p2pKey={4}", macString, guid, device.IpAddress, device.IpPort, (uint)device.P2pKey.Value));
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandle(ex);
                }
                // The reply is sent even if both saves failed. The device then holds a MAC that
                // may not be stored.
                serverBackgroundWorker.ReportProgress(0, string.Format("Device {0} at {1}, port:{2} p2pKey={3} Added.", macString, device.IpAddress, device.IpPort, p2pKey));
                byte[] rt = new byte[18];
                // Converts the final, possibly randomised, MAC string back to 6 bytes. The reply's
                // checksum covers these bytes and is keyed with the packet's own key.
                var t = Utils.ConvertToByte(macString);
                cs = 0;
                for (int i = 0; i < 6; i++)
                {
                    cs += t[i];
                }
                _rc = Utils.SimGen(cs, p2pKey);
                Array.Copy(BitConverter.GetBytes(_rc), 0, rt, 0, 4);
                Array.Copy(BitConverter.GetBytes(Utils.P2pHead), 0, rt, 4, 2);
                Array.Copy(BitConverter.GetBytes(Utils.P2pCmdInitSave), 0, rt, 6, 2);
                Array.Copy(t, 0, rt, 8, 6);
                Array.Copy(BitConverter.GetBytes(cs), 0, rt, 14, 4);
                udp.Send(rt, rt.Length, remoteIpe);
            }
        }

        /// <summary>
        /// The reloaded context updates a stored device and inserts a new one; the device goes back in the list.
        /// </summary>
        private Device AddOrUpdateReloadedDevice(Device device)
        {
            // AddOrUpdate matches on the key, GDID, and either inserts or updates. Find then
            // returns the instance the new context tracks, and that instance is what goes back in
            // the cache.
            db.Devices.AddOrUpdate(device);
            device = db.Devices.Find(device.GDID);
            // Contains compares references, so an entity loaded from the database by
            // InitDeviceList with the same GDID can end up in the cache next to this one.
            if (!_DeviceList.Contains(device))
                _DeviceList.Add(device);
            return device;
        }

        /// <summary>
        /// First handshake. It checks the same 26-byte layout as ProcCmdInitSave and returns the
        /// GUID the device should register with. It stores nothing, so the device must follow with
        /// InitSave.
        /// </summary>
        private void ProcCmdInit(UdpClient udp, IPEndPoint remoteIpe, byte[] buffer)
        {
            uint _rc = BitConverter.ToUInt32(buffer, 0);
            uint cs = 0;
            for (int i = 0; i < 26; i++)
            {
                cs += buffer[8 + i];
            }
            // Read as unsigned here but as signed in ProcCmdInitSave. The same four bytes are
            // passed to SimGen in both cases.
            uint p2pKey = BitConverter.ToUInt32(buffer, 30);
            uint cs2 = Utils.SimGen(cs, p2pKey);
            if (cs2 == _rc)
            {
                byte[] guidBytes = new byte[Utils.P2pGuidLength];
                Array.Copy(buffer, 8, guidBytes, 0, Utils.P2pGuidLength);
                var guid = new Guid(guidBytes);
                // An empty GUID or Utils.InvalidGuid gets a fresh GUID.
                if (guid == Guid.Empty || guid == Utils.InvalidGuid)
                {
                    guid = Guid.NewGuid();
                    guidBytes = guid.ToByteArray();
                }
                else
                {
                    var device = _DeviceList.Find(d => d.GDID == guid);
                    if (device != null)
                    {
                        byte[] mac = new byte[6];
                        Array.Copy(buffer, 24, mac, 0, 6);
                        var macString = Utils.ConvertToString(mac);
                        // A known GUID that is presented with a different MAC is treated as a
                        // duplicate and also replaced. The same GUID with the same MAC is returned
                        // unchanged.
                        if (macString != device.PhysicalAddress)
                        {
                            SysUtils.WriteLog(string.Format("repeat guid {0}, {1}", macString, guid));
                            guid = Guid.NewGuid();
                            guidBytes = guid.ToByteArray();
                        }
                    }
                }
                // The 28-byte reply carries the GUID in bytes 8-23 and the sum of its 16 bytes in
                // bytes 24-27, keyed with the key from the request.
                byte[] rt = new byte[28];
                cs = 0;
                for (int i = 0; i < Utils.P2pGuidLength; i++)
                {
                    cs += guidBytes[i];
                }
                _rc = Utils.SimGen(cs, p2pKey);
                Array.Copy(BitConverter.GetBytes(_rc), 0, rt, 0, 4);
                Array.Copy(BitConverter.GetBytes(Utils.P2pHead), 0, rt, 4, 2);
                Array.Copy(BitConverter.GetBytes(Utils.P2pCmdInit), 0, rt, 6, 2);
                Array.Copy(guidBytes, 0, rt, 8, Utils.P2pGuidLength);
                Array.Copy(BitConverter.GetBytes(cs), 0, rt, 24, 4);
                udp.Send(rt, rt.Length, remoteIpe);
                serverBackgroundWorker.ReportProgress(0, string.Format("Device {0} Init.", guid.ToString()));
            }
        }

        /// <summary>
        /// 设备向服务端连接
        /// </summary>
        private void ProcCmdTransitDeviceConnect(UdpClient udp, IPEndPoint remoteIpe, byte[] buffer)
        {
            // Device arriving at the transit server. The checksum covers the MAC in bytes 8-13 and
            // sits in bytes 14-17, and the keyed value in bytes 0-3 must match the cached device's
            // key.
            uint cs = 0;
            for (int i = 0; i < 6; i++)
            {
                cs += buffer[8 + i];
            }
            uint cs2 = BitConverter.ToUInt32(buffer, 14);
            if (cs == cs2)
            {
                byte[] MacByte = new byte[6];
                Array.Copy(buffer, 8, MacByte, 0, 6);
                var macString = Utils.ConvertToString(MacByte);
                // As in its other packets, the device signs this one with its key.
                var device = _DeviceList.Find(item => item.PhysicalAddress == macString);
                if (device == null || Utils.SimGen(cs, device.P2pKey.Value) != BitConverter.ToUInt32(buffer, 0))
                    return;

                var transit = _TransitList.Find(item => item.PhysicalAddress == macString);
                if (transit != null && transit.PhysicalAddress == macString)
                {
                    transit.DeviceEndPoint = remoteIpe;
                    transit.LastUpdatedDate = DateTime.Now;
                    if (transit.RemoteEndPoint == null)
                        transit.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                }
                else
                {
                    transit = new Transit();
                    transit.PhysicalAddress = macString;
                    transit.DeviceEndPoint = remoteIpe;
                    if (transit.RemoteEndPoint == null)
                        transit.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                    transit.LastUpdatedDate = DateTime.Now;
                    _TransitList.Add(transit);
                }
                // Once both endpoints are real, datagrams without the p2p head are relayed in both
                // directions by Process.
                serverBackgroundWorker.ReportProgress(0, string.Format("Transit Device {0} at {1}, {2}, remote at {3}, {4}", transit.PhysicalAddress, remoteIpe.Address.ToString(), remoteIpe.Port, transit.RemoteEndPoint.Address.ToString(), transit.RemoteEndPoint.Port));
            }
        }
    }
}
