using System;
namespace Velvebex.P2pServer.Models
{
    /// <summary>
    /// Counters of the requests the server has handled since it started.
    /// </summary>
    public class Status
    {
        private long connectRequest;
        private long receiveConnectRequest;
        private long transitConnectRequest;

        public long ConnectRequest { get{return connectRequest;} set{connectRequest=value;} }
        public long ReceiveConnectRequest { get{return receiveConnectRequest;} set{receiveConnectRequest=value;} }
        public long TransitConnectRequest { get{return transitConnectRequest;} set{transitConnectRequest=value;} }
   }
}
