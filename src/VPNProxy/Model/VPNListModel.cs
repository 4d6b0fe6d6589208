using System.Collections.Generic;
using System.Linq;
using DrariLio.Managers;
using WinCoreLib.Core.Tool;

namespace VPNProxy.Model
{
    /// <summary>
    /// The decrypted server list: paid nodes and free nodes.
    /// </summary>
    public class VPNListModel
    {
        public List<VPNNodeModel> vpn_list { get; set; } = new List<VPNNodeModel>();
        public List<VPNNodeModel> vpn_list_free { get; set; } = new List<VPNNodeModel>();
    }

    /// <summary>
    /// One country of the server list with its nodes.
    /// </summary>
    public class VPNCountryModel
    {
        private readonly List<VPNNodeModel> nodes;

        public VPNCountryModel(string countryCode, List<VPNNodeModel> nodes)
        {
            CountryCode = countryCode;
            this.nodes = nodes;
        }

        public string CountryCode { get; private set; }

        // Read when asked, so the resource is loaded only by the pages.
        public string CountryName
        {
            get { return CountryCodeName.CountryNameForCode(CountryCode); }
        }

        public string FlagInCode
        {
            get { return $"/image/flag/{CountryCode}.png"; }
        }

        public bool HasFreeNode()
        {
            return nodes.Any(n => n.free);
        }

        public VPNNodeModel VIPNodeToConnect(VPNNodeModel last)
        {
            return BestNode(nodes.Where(n => !n.free).ToList(), last);
        }

        public VPNNodeModel FreeNodeToConnect(VPNNodeModel last)
        {
            return BestNode(nodes.Where(n => n.free).ToList(), last);
        }

        /// <summary>
        /// The lowest ping x pingWeight + count x countWeight; the last node is passed over while
        /// another is left.
        /// </summary>
        private static VPNNodeModel BestNode(List<VPNNodeModel> candidates, VPNNodeModel last)
        {
            if (candidates.Count > 1)
            {
                candidates.Remove(last);
            }
            AppNodeChooseInfo weights = VPNDataManager.Instance.appNodeChooseInfo;
            return candidates.OrderBy(n => n.ping * weights.pingWeight + n.count * weights.countWeight).FirstOrDefault();
        }
    }
}
