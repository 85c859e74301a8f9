/*
 * Web API endpoint that tells a device which of two P2P servers to use. Get decrypts the id into a
 * physical address and reads the device's record from the second database. Only if that record is
 * missing or at least 120 seconds old does it also read the first database. Whichever record was
 * updated later picks one of the two configured server IPs, which is logged and returned
 * encrypted.
 */
using System;
using System.Web.Http;
using System.Linq;
using System.Net.Sockets;
using System.Configuration;
using Velvebex.Common;
using Velvebex.P2pServer.Models;
using Velvebex.P2pServer.Models.DAL;

namespace Velvebex.P2pServer.WebApp.Controllers
{
    public class P2pServerIpController : ApiController
    {
        /// <summary>
        /// db1 uses the named connection and db2 the default one; Get treats them as server one and
        /// server two.
        /// </summary>
        private P2pServerContext db1 = new P2pServerContext("P2pServerS0Context");
        private P2pServerContext db2 = new P2pServerContext();
        internal const string P2pDeviceNumberPre = "60D2B9";
        private static string _P2pServerIp1;
        private static string _P2pServerIp2;

        public string Get(string id)
        {
            DateTime dt = DateTime.Now;
            var addr = string.Empty;
            try
            {
                // If decryption throws, addr stays empty, no lookups run and the answer falls to
                // P2pServerIp2.
                addr = WebUtils.Decrypt(id);
            }
            catch (Exception e)
            {
                ExceptionHandle(e);
            }
            Device d1 = null;
            Device d2 = null;
            var d2_ok = false;

            #region 尝试从服务器二取得最后更新记录
            if (!string.IsNullOrWhiteSpace(addr))
            {
                try
                {
                    d2 = db2.Devices.FirstOrDefault(x => x.PhysicalAddress == addr);
                    if (d2 != null)
                    {
                        var ts = DateTime.Now - d2.LastUpdatedDate;
                        // A record touched within the last 120 seconds counts as current, so the
                        // first database is not queried.
                        if (ts.TotalSeconds < 120)
                            d2_ok = true;
                    }
                }
                catch (Exception e)
                {
                    ExceptionHandle(e);
                }

                if (!d2_ok)
                {
                    try
                    {
                        d1 = db1.Devices.FirstOrDefault(x => x.PhysicalAddress == addr);
                    }
                    catch (Exception e)
                    {
                        ExceptionHandle(e);
                    }
                } 
            }
            #endregion

            //默认为二台服务器中一台。
            var t1 = DateTime.MinValue;
            var t2 = DateTime.MinValue;
            var ip = P2pServerIp2;
            if (d1 != null)
            {
                t1 = d1.LastUpdatedDate;
            }
            if (d2 != null)
            {
                t2 = d2.LastUpdatedDate;
            }

            // A missing record counts as DateTime.MinValue. Only a strictly newer first-database
            // record picks Ip1; ties, including both missing, pick Ip2. E.g. t2 300 s old and t1
            // 10 s old give -290 s, so Ip1.
            TimeSpan tsSpan = t2 - t1;
            if (tsSpan.TotalSeconds < 0)
                ip = P2pServerIp1;
            else
                ip = P2pServerIp2;

            // The reply is addr;t1;t2;ip;ms with dates in the culture-dependent general pattern;
            // elapsed time is read again for the log line, so the two can differ slightly.
            var wlog = string.Format("{0};{1:G};{2:G};{3};{4}", addr, t1, t2, ip, (DateTime.Now - dt).TotalMilliseconds);
            var llog = string.Format("Device {0} t1={1:G}, t2={2:G}, ip={3}, cost={4}ms", addr, t1, t2, ip, (DateTime.Now - dt).TotalMilliseconds);
            SysUtils.WriteWebAppLog(llog);

            return WebUtils.Encrypt(wlog);
        }

        protected override void Dispose(bool disposing)
        {
            // Both contexts are made per request with the controller, so they are released with it.
            if (disposing)
            {
                db1.Dispose();
                db2.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Log
        public static void ExceptionHandle(Exception ex)
        {
            SysUtils.WriteWebAppLog(ex.Message + Environment.NewLine + ex.StackTrace);
            // Only one level of inner exception is written.
            if (ex.InnerException != null)
            {
                SysUtils.WriteWebAppLog(ex.InnerException.Message + Environment.NewLine + ex.InnerException.StackTrace);
            }
        }
        #endregion

        #region Address

        internal static string GetAddress(string addr)
        {
            // Prepends the fixed prefix and uppercases the rest, e.g. "ab12" becomes "60D2B9AB12".
            return string.Format("{0}{1}", P2pDeviceNumberPre, addr.ToUpper());
        }

        public static string GetP2pCode(string addr)
        {
            // Removes every occurrence of the prefix, not only a leading one, and keeps the case.
            return addr.Replace(P2pDeviceNumberPre, string.Empty);
        }

        #endregion

        #region Properties
        public static string P2pServerIp1
        {
            get
            {
                // The value is cached in a static field shared by all requests; a missing or blank
                // setting is not cached and is read again on the next call.
                if (string.IsNullOrWhiteSpace(_P2pServerIp1))
                    _P2pServerIp1 = ConfigurationManager.AppSettings["P2pServerIp1"];
                return _P2pServerIp1;
            }
        }

        public static string P2pServerIp2
        {
            get
            {
                // Cached the same way as P2pServerIp1.
                if (string.IsNullOrWhiteSpace(_P2pServerIp2))
                    _P2pServerIp2 = ConfigurationManager.AppSettings["P2pServerIp2"];
                return _P2pServerIp2;
            }
        }
        #endregion
    }
}
