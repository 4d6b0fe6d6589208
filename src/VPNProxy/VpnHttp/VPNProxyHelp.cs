/*
 * Creates Windows dial-up VPN phone-book entries with DotRas, dials or hangs them up, and reports
 * the result to IndexPage. Connect marks the page as connecting and lets SetEntry make sure an
 * IKEv2 entry exists in the user phone book. It then starts an asynchronous dial whose completion
 * handler clears the stored credentials and shows success or failure. DisConnect hangs up active
 * connections named constEntryName. The indexpage field, set by each Connect or DisConnect call,
 * is the page the completion handler reports to.
 */
using System;
using DotRas;
using System.Security.Principal;
using System.Net;

namespace VPNProxy.VpnHttp
{
    public class VPNProxyHelp
    {
        /// <summary>
        /// Serves as the entry name that DisConnect and the completion handler match. Through
        /// GetVPNServerIP() it is also the server stored in new entries, while Connect passes the
        /// real host as Dialer.PhoneNumber.
        /// </summary>
        public static string constEntryName = "Lanrevik VPN"; 
        /// <summary>
        /// A new dialer is made for each Connect and dropped once DialAsync starts. The completion
        /// handler reaches it through sender.
        /// </summary>
        private RasDialer Dialer = null;
        /// <summary>
        /// Created by Connect and opened by SetEntry, so SetEntry needs Connect to have run first.
        /// </summary>
        private RasPhoneBook AllUsersPhoneBook = null;
        /// <summary>
        /// The page passed to the last Connect or DisConnect call. The completion handler calls its
        /// Ui* methods.
        /// </summary>
        IndexPage indexpage = null;

        public string pbkfile = "";

        public VPNProxyHelp()
        {
        }
        /// <summary>
        /// Matching is case-insensitive: for example, "ikev2" gives IkeV2Only. Null, empty or
        /// unknown names give Default.
        /// </summary>
        static RasVpnStrategy ConvertProto(string proto)
        {
            if (string.IsNullOrEmpty(proto))
            {
                return RasVpnStrategy.Default;
            }
            else if (string.Equals(proto, "L2TP", StringComparison.OrdinalIgnoreCase))
            {
                return RasVpnStrategy.L2tpOnly;
            }
            else if (string.Equals(proto, "SSTP", StringComparison.OrdinalIgnoreCase))
            {
                return RasVpnStrategy.SstpOnly;
            }
            else if (string.Equals(proto, "IKEV2", StringComparison.OrdinalIgnoreCase))
            {
                return RasVpnStrategy.IkeV2Only;
            }
            else if (string.Equals(proto, "PPTP", StringComparison.OrdinalIgnoreCase))
            {
                return RasVpnStrategy.PptpOnly;
            }
            else
            {
                return RasVpnStrategy.Default;
            }
        }

        //断开VPN连接
        public string DisConnect(IndexPage index, string entryname, string hostname, string username, string password)
        {
            // Matches on constEntryName rather than the entryname argument and calls
            // UIReturnConnect once for each hang-up. It always returns "9000".
            indexpage = index;
            //已经连接的 断开连接
            foreach (RasConnection aconn in RasConnection.GetActiveConnections())
            {
                if (aconn.EntryName == VPNProxyHelp.constEntryName)
                {
                    aconn.HangUp(true);
                    indexpage.UIReturnConnect();
                }

            }
            return "9000";
        }

        //连接VPN
        public RasHandle Connect(IndexPage index, string entryname, String hostname, String username, String password)
        {
            // The UI switches to connecting before the entry is checked. The method always returns
            // null; the outcome arrives in Dialer_DialCompleted, or at once when the dial cannot start.
            indexpage = index;
            indexpage.UIConnecting();
            Dialer = new RasDialer();
            AllUsersPhoneBook = new RasPhoneBook();
            if (SetEntry(entryname, hostname) == "6A82")
            {
                //vpn设置失败
                return null;
            }
            Dialer.EntryName = entryname;
            // The dialer uses the path of the phone book that SetEntry opened, so the dial finds
            // the entry SetEntry just added.
            Dialer.PhoneBookPath = AllUsersPhoneBook.Path;
            try
            {
                Dialer.Credentials = new NetworkCredential(username, password);
                // Subscribed before DialAsync, so the completion event cannot be raised before a
                // handler exists.
                Dialer.DialCompleted += Dialer_DialCompleted;
                Dialer.PhoneNumber = hostname;
                Dialer.DialAsync();
                Dialer = null;

            }
            catch (Exception ex)
            {
                ex.ToString();
                indexpage.UIConnectFailed();
                return null;
            }


            return null;
        }

        /// <summary>
        /// Runs after every dial attempt. It first releases the finished dialer and clears the stored
        /// credentials of constEntryName in the user phone book, then the UI shows success or
        /// failure. A null e counts as success, and exceptions are swallowed.
        /// </summary>
        private void Dialer_DialCompleted(object sender, DialCompletedEventArgs e)
        {
            try
            {
                ((RasDialer)sender).DialCompleted -= Dialer_DialCompleted;
                ((RasDialer)sender).Dispose();
                using (RasPhoneBook pb = new RasPhoneBook())
                {
                    pb.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
                    foreach (RasEntry item in pb.Entries)
                    {
                        if (item.Name == constEntryName)
                        {
                            item.ClearCredentials();
                        }

                    }
                }
                if (e != null && e.Connected==false)
                {
                    //连接失败
                    indexpage.UIConnectFailed();

                }
                else
                {
                    //连接成功
                    indexpage.UIConnectSuccess();
                }

            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }
        //VPN是否连接中
        public bool IsEntryBusy(string entryname)
        {
            // Ignores entryname and reads the Dialer field, which Connect sets back to null once
            // DialAsync has started.
            return Dialer != null && Dialer.IsBusy;
        }

        //获取VPN的IP
        public static String GetVPNServerIP()
        {
            // New entries from SetEntry get this name as their server address.
            return VPNProxyHelp.constEntryName;
        }
        //获取VPN的IP
        public static String GetVPNServerIP(string ip)
        {
            // Ignores ip and returns a fixed host name.
            return "vpn-uk.example";
        }
        //设置VPN连接参数
        public string SetEntry(string name ,string ip)
        {
            //打开vpn设置用的.pbk文件
            AllUsersPhoneBook.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
            // Keeps the last VPN device whose lower-cased name contains "ikev2". If none matches,
            // null is passed to CreateVpnEntry.
            RasDevice thedevice = null;
            foreach (RasDevice rasdev in RasDevice.GetDevices())
            {
                if(rasdev.Name.ToLower().Contains("ikev2"))
                {
                    if (rasdev.DeviceType == RasDeviceType.Vpn)
                    {
                        thedevice = rasdev;
                    }
                }
            }
            // An existing entry with this name is kept as it is, and the ip argument plays no
            // part.
            if (!AllUsersPhoneBook.Entries.Contains(name))
            {
                //没有连接过 就创建一个空的pbk密码本
                RasEntry newEntry;
                newEntry = RasEntry.CreateVpnEntry(name, GetVPNServerIP(), RasVpnStrategy.IkeV2Only, thedevice);
                //设置
                newEntry.Options.RequireDataEncryption = true;
                newEntry.Options.RequireEap = true;
                newEntry.Options.RequireEncryptedPassword = false;
                AllUsersPhoneBook.Entries.Add(newEntry);
            }
            return "9000";
        }

        public static void Add(string path, String name, String server, String proto, String l2tppsk, String user, String password)
        {
            //打开vpn设置用的.pbk文件
            RasPhoneBook pb = new RasPhoneBook();
            // The new entry uses a VPN device named after the entry and the protocol chosen by
            // ConvertProto.
            pb.Open(path);

            RasEntry entry = RasEntry.CreateVpnEntry(name, server, VPNProxyHelp.ConvertProto(proto), RasDevice.Create(name, RasDeviceType.Vpn), true);
            entry.Options.UsePreSharedKey = true;
            entry.Options.ReconnectIfDropped = true;

            // IKEv2 entries authenticate with EAP and all others with MS-CHAP v2. Every entry
            // requires maximum encryption.
            if (entry.VpnStrategy == RasVpnStrategy.IkeV2Only)
            {
                entry.Options.RequireEap = true;
                entry.CustomAuthKey = 26;// auto EAP
            }
            else
            {
                entry.Options.RequireMSChap2 = true;
            }

            entry.EncryptionType = RasEncryptionType.RequireMax;
            pb.Entries.Add(entry);//把这个账号密码添加到pbk文件里面
            // The pre-shared key and the user credentials are stored after Entries.Add, once the
            // entry belongs to pb, because DotRas saves credentials against the phone book that
            // holds the entry.
            entry.UpdateCredentials(RasPreSharedKey.Client, l2tppsk);
            entry.UpdateCredentials(new NetworkCredential(user, password));
        }
    }
}
