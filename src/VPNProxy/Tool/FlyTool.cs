using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace VPNProxy.Tool
{
    /// <summary>
    /// Torrent check: the machine's established TCP connections against the listed torrent ports.
    /// </summary>
    public class FlyTool
    {
        private HashSet<int> torrentPorts;
        private TcpConnectionInformation[] connections = new TcpConnectionInformation[0];

        /// <summary>
        /// Loads the port list until one download succeeds, then takes a snapshot of the connections.
        /// </summary>
        public void InitData()
        {
            if (torrentPorts == null)
            {
                string list = new BaseHttpService(BaseHttpService.DomainList).Get(BaseHttpService.DomainList);
                if (list != "6082")
                {
                    torrentPorts = new HashSet<int>();
                    foreach (string line in list.Split('\n'))
                    {
                        if (int.TryParse(line.Trim(), out int port))
                        {
                            torrentPorts.Add(port);
                        }
                    }
                }
            }
            connections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Where(c => c.State == TcpState.Established).ToArray();
        }

        public bool CheckTorrent()
        {
            return torrentPorts != null && connections.Any(c => torrentPorts.Contains(c.RemoteEndPoint.Port));
        }
    }
}
