// Stand-in for the desktop runtime's version lookup (the ESRI.ArcGIS namespace of the maker's
// runtime), which can't be had here. Only the members MapserverResourcing calls; no runtime is
// installed on these machines, so it lists none.
using System.Collections.Generic;

namespace ESRI.ArcGIS
{
    public class RuntimeInfo
    {
        public string Version { get; set; }
    }

    public static class RuntimeManager
    {
        public static IEnumerable<RuntimeInfo> InstalledRuntimes
        {
            get { return new List<RuntimeInfo>(); }
        }
    }
}
