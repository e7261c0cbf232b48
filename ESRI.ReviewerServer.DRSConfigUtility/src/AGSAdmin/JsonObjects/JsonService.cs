namespace ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin.JsonObjects
{
    /// <summary>
    /// One entry of the services list of the admin API.
    /// </summary>
    public class JsonService
    {
        public string folderName;
        public string serviceName;
        public string type;

        /// <summary>
        /// The service as the admin API addresses it, e.g. "name.MapServer" in the root folder "/"
        /// and "folder/name.MapServer" otherwise.
        /// </summary>
        public override string ToString()
        {
            var service = serviceName + "." + type;
            return folderName == "/" ? service : folderName + "/" + service;
        }
    }
}
