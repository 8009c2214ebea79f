/*
 * Holds the fixed list of file names that the service checks for a valid signature before
 * starting, each tagged with a ModType. OnPremisesService walks mod_check_list in order, resolves
 * each name against the directory of the executing assembly and runs the signature check on it;
 * that loop reads only Name and ignores the type tag.
 */
namespace Thinktecture.Relay.OnPremiseConnectorService
{
    public class ModuleList
    {
        public enum ModType
        {
            Uknown,
            Unmanaged,
            Managed,
            Managed_EXT
        }
        /// <summary>
        /// Plain holder with public writable fields; the constructor does not validate its
        /// arguments.
        /// </summary>
        public class ModuleInfo
        {
            public string Name;
            public ModType Type;
            public ModuleInfo(string name, ModType type)
            {
                this.Name = name;
                this.Type = type;
            }
        }
        /// <summary>
        /// The array reference is readonly, but its elements and their fields can still be changed;
        /// entry order sets the order of checks and log lines.
        /// </summary>
        public static readonly ModuleInfo[] mod_check_list = {
            new ModuleInfo("BriveriaLinkRemoteCmdManager.dll", ModType.Managed),
            new ModuleInfo("Thinktecture.Relay.OnPremiseConnector.dll", ModType.Managed),
            new ModuleInfo("Serilog.Sinks.Trace.dll", ModType.Managed),
            new ModuleInfo("LumiSoft.Net.dll", ModType.Managed),
            new ModuleInfo("UdtWrapper.dll", ModType.Managed),
            new ModuleInfo("BriveriaLinkRemote.exe", ModType.Unmanaged),
            new ModuleInfo("DraleBexInterface.dll", ModType.Unmanaged),
            new ModuleInfo("BriveriaLinkIntelWiFiHelper.dll", ModType.Unmanaged),
            new ModuleInfo("RealWoWDLL.dll", ModType.Unmanaged),
            new ModuleInfo("RealWoWDLL-eth.dll", ModType.Unmanaged),
            new ModuleInfo("BriveriaLinkIntelWiFiConf.exe", ModType.Unmanaged),
            new ModuleInfo("BriveriaLinkRealtekWiFiConf.exe", ModType.Unmanaged),
            new ModuleInfo("BriveriaLinkRealtekEthConf.exe", ModType.Unmanaged),
            new ModuleInfo("BriveriaLinkQualcommWiFiConf.exe", ModType.Unmanaged),
            new ModuleInfo("athr_swoi_wifi.dll", ModType.Unmanaged),
            new ModuleInfo("Udt.dll", ModType.Unmanaged),
            new ModuleInfo("protobuf-net_2.4.0.dll", ModType.Unmanaged),
            new ModuleInfo("BriveriaLinkRemoteConfig.exe", ModType.Unmanaged),
        };
    }
}
