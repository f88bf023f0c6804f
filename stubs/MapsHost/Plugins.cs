// Stand-in for the MAPS application: what it knows of a loaded plugin and of the holder in the microscope.
using System;
using Maps.Plugins.Interfaces;

namespace MapsHost
{
    public class PluginDescriptor : IPluginDescriptor
    {
        public PluginDescriptor(Guid pluginGuid)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }
    }

    public class HolderInfo : IHolderInfo
    {
        public HolderInfo(Guid holderGuid)
        {
            HolderGuid = holderGuid;
        }

        public Guid HolderGuid { get; }
    }
}
