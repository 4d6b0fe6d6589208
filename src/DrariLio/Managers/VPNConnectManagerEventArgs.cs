/*
 * Event payload for VPNConnectManager: the status constructor sets Type 1 with a Status, and the
 * int constructor sets Type 2 with an Event code, each with a message.
 */
using System;

namespace DrariLio.Managers {
	public class VPNConnectManagerEventArgs :EventArgs{

		public int Type { get; set; }
		public string Msg { get; set; }
		public VPNConnectStatus Status{ get; set; }

		public VPNConnectManagerEventArgs (VPNConnectStatus s,string msg) {
			this.Type = 1;
			this.Status = s;
			this.Msg = msg;
		}
		public int Event { get; set; }
		public VPNConnectManagerEventArgs(int e, string msg) {
			this.Type = 2;
			this.Event = e;
			this.Msg = msg;
		}
	}
}
