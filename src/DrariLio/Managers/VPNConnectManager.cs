/*
 * Drives one Windows RAS VPN connection. ConnectToNode makes sure an IKEv2 phonebook entry exists
 * and dials it asynchronously with a node's address and credentials. Dialer_DialCompleted then
 * turns the result into a status and a Tick event. A 10-second timer polls the active RAS
 * connections to catch connects or drops made outside this class. A 15-second timer starts only
 * after a successful dial to a node whose p2p flag is false; it hangs up when ft.CheckTorrent
 * returns true. The public status field is the shared state that every path reads and writes.
 */
using DotRas;
using VPNProxy.Model;
using System;
using System.Linq;
using System.Net;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Threading;
using VPNProxy.Tool;
using System.Reflection;

namespace DrariLio.Managers {
	    /// <summary>vpn连接管理器 管理RAS</summary>
	public class VPNConnectManager {

		/// <summary>
		/// Lazily created single instance. The double-checked lock on SynObject means only one
		/// manager, and so one set of timers, is ever built.
		/// </summary>
		private static VPNConnectManager _instance=null;
		private static readonly object SynObject = new object();
		/// <summary>
		/// The first access builds the manager, which also starts the polling task and wires the
		/// torrent timer.
		/// </summary>
		public static VPNConnectManager Instance {
			get {
				if (_instance == null) {
					lock (SynObject) {
						if (_instance == null) {
							_instance = new VPNConnectManager();
						}
					}
				}
				return _instance;
			}
		}

		/// <summary>
		/// ConnectToNode and Disconnect read this to reject calls while a dial or hang-up is in
		/// progress. It is written by the dial callback, by Disconnect and by the polling handler.
		/// </summary>
		public VPNConnectStatus status;
		public VPNNodeModel currentVPNModel;

		/// <summary>
		/// The constructor overwrites this with the executing assembly's name, and that name is
		/// what the phonebook entry and the active connections are matched against.
		/// </summary>
		private string ConnectName = "GalvanexVPN";

		private RasPhoneBook AllUsersPhoneBook = new RasPhoneBook();
		/// <summary>
		/// One dialer is reused for every dial, and ConnectToNode re-points it at the chosen node
		/// each time.
		/// </summary>
		private RasDialer Dialer = new RasDialer();
		private DispatcherTimer connectCheckTimer = new DispatcherTimer();
		private readonly TaskScheduler _syncContextTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();


		private DispatcherTimer torrentCheckTimer = new DispatcherTimer();

		/// <summary>BT检查器 获得BT连接条数</summary>
		public FlyTool ft = new FlyTool();



		/// <summary>
		/// Holds the node of the last dial; Dialer_DialCompleted reads its p2p flag.
		/// </summary>
		private VPNNodeModel currentNode;
		private Task ConnectCheckTask;

		/// <summary>
		/// The timers are wired before status is set. The polling task waits 500 ms before its
		/// first check, so that check normally sees the Disconnected status and the
		/// assembly-derived ConnectName.
		/// </summary>
		private VPNConnectManager () {
			initTorrentCheck();
			ConnectCheck();
			status = VPNConnectStatus.Disconnected;
			ConnectName = Assembly.GetExecutingAssembly().GetName().Name;
		}
		public event EventHandler<VPNConnectManagerEventArgs> Tick;//连接改变通知
		/// <summary>
		/// If already Connected, this hangs up first and then dials. If Connecting or
		/// Disconnecting, the call is ignored, so two dials never overlap. The final state arrives
		/// later through Dialer_DialCompleted.
		/// </summary>
		public void ConnectToNode(VPNNodeModel node) {
			if (status == VPNConnectStatus.Connected)
			{
				Disconnect();
			}
			else if (status == VPNConnectStatus.Connecting || status == VPNConnectStatus.Disconnecting)
			{
				return;
			}
			CreateConnect();
			currentNode = node;
			Dialer.EntryName = this.ConnectName;
			Dialer.PhoneBookPath = AllUsersPhoneBook.Path;
			Dialer.PhoneNumber = currentNode.aname;
            Dialer.Credentials = new NetworkCredential(currentNode.username, currentNode.pass);
            // Removing the handler before adding it keeps exactly one DialCompleted handler,
            // however many times a node is dialed.
            Dialer.DialCompleted -= Dialer_DialCompleted;
            Dialer.DialCompleted += new EventHandler<DialCompletedEventArgs>(Dialer_DialCompleted);
			Dialer.DialAsync();
			status = VPNConnectStatus.Connecting;
			if (Tick != null) {
				Tick(this, new VPNConnectManagerEventArgs( VPNConnectStatus.Connecting, "VPN Connecting"));
			}
		}
		/// <summary>
		/// Saved credentials for the entry are cleared from the user phonebook on every outcome. A
		/// null args object counts as success. An exception is reported as a Disconnected event
		/// with the exception text, without changing status.
		/// </summary>
		private void Dialer_DialCompleted(object sender, DialCompletedEventArgs e) {
			try {
				using (RasPhoneBook pb = new RasPhoneBook()) {
					pb.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
					foreach (RasEntry entry in pb.Entries) {
						if (entry.Name == ConnectName) {
							entry.ClearCredentials();
						}
					}
				}

				if (e != null && !e.Connected)
				{
					status = VPNConnectStatus.Disconnected;
					if (Tick != null) {
						Tick(this, new VPNConnectManagerEventArgs( VPNConnectStatus.Disconnected, "VPN Disconnect"));
					}
				}
				else
				{
					status = VPNConnectStatus.Connected;
                    if (!currentNode.p2p) {
                        startCheckTorrent();
                    }
					if (Tick != null) {
						Tick(this, new VPNConnectManagerEventArgs( VPNConnectStatus.Connected, "VPN Connected"));
					}
				}
			} catch (Exception ex) {
				if (Tick != null) {
					Tick(this, new VPNConnectManagerEventArgs(VPNConnectStatus.Disconnected, $"VPN Connect Fail:{ex}"));
				}
			}
		}
		/// <summary>
		/// Adds the entry only when it is missing, so repeated dials reuse one entry. The device
		/// loop does not stop at the first hit: the last VPN device whose name contains "ikev2" in
		/// any case wins, and device stays null if none matches.
		/// </summary>
		private void CreateConnect() {
			this.AllUsersPhoneBook.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
			if (!this.AllUsersPhoneBook.Entries.Contains(ConnectName)) {
				RasDevice device = null;
				foreach (RasDevice d in RasDevice.GetDevices()) {
					if (d.Name.ToLower().Contains("ikev2") && d.DeviceType == RasDeviceType.Vpn) {
						device = d;
					}
				}
				var entry = RasEntry.CreateVpnEntry(ConnectName, ConnectName, RasVpnStrategy.IkeV2Only, device);
				entry.Options.RequireDataEncryption = true;
				entry.Options.RequireEap = true;
				entry.Options.RequireEncryptedPassword = false;
				this.AllUsersPhoneBook.Entries.Add(entry);
			}
		}
		/// <summary>
		/// Hangs up every active connection on this entry, raising Disconnecting and then
		/// Disconnected for each and stopping the torrent timer. With no matching connection,
		/// nothing changes.
		/// </summary>
		public void Disconnect() {
			if (status == VPNConnectStatus.Connecting || status == VPNConnectStatus.Disconnecting)
			{
				return;
			}
			foreach (RasConnection conn in RasConnection.GetActiveConnections()) {
				if (conn.EntryName == ConnectName) {
					status = VPNConnectStatus.Disconnecting;
					if (Tick != null) {
						Tick(this, new VPNConnectManagerEventArgs(status, "VPN Disconnecting"));
					}
					conn.HangUp(true);
					status = VPNConnectStatus.Disconnected;
					if (Tick != null) {
						Tick(this, new VPNConnectManagerEventArgs( status, "VPN Disconnect"));
					}
					stopCheckTorrent();
                }
			}
		}
		/// <summary>
		/// Brings status in line with the real RAS state. No active connection, or a Disconnected
		/// state, sets Disconnected and stops the torrent timer; a Connected state sets Connected.
		/// Tick fires only on an actual change, and other RAS states leave status alone.
		/// </summary>
		private void ConnectCheckHandler(object sender, EventArgs e) {
			RasConnection currentConnect=null;

			foreach (RasConnection conn in RasConnection.GetActiveConnections()) {
				if (conn.EntryName == ConnectName) {
					currentConnect = conn;
					break;
				}
			}
			if (currentConnect == null) {
				//已经断开连接
				if (status != VPNConnectStatus.Disconnected) {
                    status = VPNConnectStatus.Disconnected;
					if (Tick != null) {
						Tick(this, new VPNConnectManagerEventArgs( status, "VPN Disconnect"));
					}
					stopCheckTorrent();
				}
			}
			else {
				switch (currentConnect.GetConnectionStatus().ConnectionState) {
					case RasConnectionState.Connected: {
						//已经成功连接
						if (status != VPNConnectStatus.Connected) {
							status = VPNConnectStatus.Connected;
							if (Tick != null) {
								Tick(this, new VPNConnectManagerEventArgs( status, "VPN Connected"));
							}
						}
					}
						break;
					case RasConnectionState.Disconnected: {
						//已经断开连接
						if (status != VPNConnectStatus.Disconnected) {
                            status = VPNConnectStatus.Disconnected;
							if (Tick != null) {
								Tick(this, new VPNConnectManagerEventArgs( status, "VPN Disconnect"));
							}
							stopCheckTorrent();
						}
					}
						break;
				}
			}
		}
		
		/// <summary>
		/// Runs on a thread-pool task: one immediate check after 500 ms, then checks every 10 s.
		/// </summary>
		private void ConnectCheck() {
			ConnectCheckTask = Task.Run(() => {
				connectCheckTimer.Interval = TimeSpan.FromSeconds(10);
				connectCheckTimer.Tick += new EventHandler(ConnectCheckHandler);
				Thread.Sleep(500);
				this.ConnectCheckHandler(null, null);
				connectCheckTimer.Start();
			});
		}
		~VPNConnectManager() {
			connectCheckTimer.Stop();
			torrentCheckTimer.Stop();
		}


		private void initTorrentCheck() {
			torrentCheckTimer.Interval=TimeSpan.FromSeconds(15);
			torrentCheckTimer.Tick += new EventHandler(torrentTimeHandler);
		}
		private void startCheckTorrent() {
			this.torrentCheckTimer.Start();
		}
		private void stopCheckTorrent() {
			this.torrentCheckTimer.Stop();
		}
		/// <summary>
		/// Refreshes ft with InitData, and when CheckTorrent returns true, hangs up and raises a
		/// type-2 event with code 1.
		/// </summary>
		private void torrentTimeHandler(object sender, EventArgs e) {
			ft.InitData();
			if (ft.CheckTorrent()) {
				Disconnect();
				if (Tick != null) {
					Tick(this, new VPNConnectManagerEventArgs(1, "Please don't use torrent."));
				}
			}
			
		}

	}
}
