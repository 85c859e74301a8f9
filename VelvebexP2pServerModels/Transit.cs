using System;
using System.Net;
namespace Velvebex.P2pServer.Models
{
    /// <summary>
    /// A relay between a software end and a device end, kept in memory only.
    /// </summary>
    public class Transit
    {
        private string physicalAddress;
        private IPEndPoint remoteEndPoint;
        private IPEndPoint deviceEndPoint;
        private DateTime lastUpdatedDate;

        public string PhysicalAddress { get{return physicalAddress;} set{physicalAddress=value;} }
        public IPEndPoint RemoteEndPoint { get{return remoteEndPoint;} set{remoteEndPoint=value;} }
        public IPEndPoint DeviceEndPoint { get{return deviceEndPoint;} set{deviceEndPoint=value;} }
        public DateTime LastUpdatedDate { get{return lastUpdatedDate;} set{lastUpdatedDate=value;} }
   }
}
