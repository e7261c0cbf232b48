using System;
using System.Collections.Generic;

namespace ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin.JsonObjects
{
    /// <summary>
    /// One entry of the extensions list of a service configuration. Its members read and write the
    /// entry's dictionary itself, so a change made through them is in the configuration it came from.
    /// </summary>
    public class JsonExtension
    {
        private readonly Dictionary<string, object> _extension;

        public JsonExtension() : this(new Dictionary<string, object>())
        {
        }

        public JsonExtension(Dictionary<string, object> extension)
        {
            _extension = extension;
        }

        public string typeName
        {
            get { return _extension["typeName"] as string; }
            set { _extension["typeName"] = value; }
        }

        public string capabilities
        {
            get { return _extension["capabilities"] as string; }
            set { _extension["capabilities"] = value; }
        }

        public bool enabled
        {
            get { return Convert.ToBoolean(_extension["enabled"]); }
            set { _extension["enabled"] = value; }
        }

        public Dictionary<string, object> properties
        {
            get { return _extension["properties"] as Dictionary<string, object>; }
            set { _extension["properties"] = value; }
        }

        public Dictionary<string, object> ToDictionary()
        {
            return _extension;
        }
    }
}
