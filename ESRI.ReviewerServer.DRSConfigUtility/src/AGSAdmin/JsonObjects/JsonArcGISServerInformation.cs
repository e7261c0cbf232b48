using System.Collections.Generic;

namespace ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin.JsonObjects
{
    /// <summary>
    /// The answer of the admin API's /services and /services/&lt;folder&gt;.
    /// </summary>
    public class JsonArcGISServerInformation
    {
        public List<string> folders = new List<string>();
        public List<JsonService> services = new List<JsonService>();
    }
}
