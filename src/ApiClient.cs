/*
 * Makes HTTP calls to two remote services through WebClient and JavaScriptSerializer. GetVersion
 * fetches the latest Windows release, and NeedUpdate compares it with the running assembly's
 * version. UpdateQoeConfig posts the VPN endpoint and hub to get the application CIDR list.
 * PostQoeReport sends measured statistics. Both of these last two authenticate with the session
 * passed in the X-TOKEN header.
 */
using System;
using System.Net;
using System.Text;
using System.Web;
using System.Windows;
using System.Web.Script.Serialization;

namespace drarotix.app
{
    public class VersionInfo
    {
        public int id { get; set; }
        public string device_type { get; set; }
        public string version { get; set; }
        public string min_version { get; set; }
        public string description { get; set; }
        public string download_link { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
    }

    /// <summary>
    /// An error_no of 200 marks success for GetVersion; any other value makes it return null.
    /// </summary>
    public class VersionResp
    {
        public int error_no { get; set; }
        public string error_message { get; set; }
        public VersionInfo data { get; set; }
    }

    public class ApiClient
    {
        public string getUUID()
        {
            return SoftEtherApi.Service.GetSystemID();
        }

        private static string BaseURL = "https://manager.update-service.example/v1";
        private static string DockAPI = "https://dock.qoe-service.example/api/v1";

        /// <summary>
        /// Download and deserialization errors are not caught here and reach the caller. Only a
        /// reply with error_no 200 yields data, and that data is null if the JSON lacked it.
        /// </summary>
        public static VersionInfo GetVersion()
        {
            using (var wc = new System.Net.WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                string url = string.Format("{0}/vpn/checkversion?device_type=windows", BaseURL);
                var response = wc.DownloadString(url);
                var json_serializer = new JavaScriptSerializer();
                VersionResp result = json_serializer.Deserialize<VersionResp>(response);
                if (result.error_no == 200) {
                    try
                    {
                        return result.data;
                    }
                    catch(Exception)
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        public static bool NeedUpdate(out VersionInfo vi)
        {
            Version current = typeof(App).Assembly.GetName().Version;
            VersionInfo versionInfo = GetVersion();
            if(versionInfo == null)
            {
                vi = null;
                return false;
            }
            Version soft_version = new Version(versionInfo.version);
            vi = versionInfo;
            if (soft_version.Major > current.Major)
            {
                return true;
            }
            else if (soft_version.Major == current.Major && soft_version.Minor > current.Minor)
            {
                return true;
            }
            else if (soft_version.Major == current.Major && soft_version.Minor == current.Minor && soft_version.Build > current.Build)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// JavaScriptSerializer writes these public fields under their own names as the JSON
        /// request body.
        /// </summary>
        public class QoeConfigRequest
        {
            public string endpoint_ip = "";
            public int endpoint_port = 0;

            public string hub_name = "";
        }

        /// <summary>
        /// code and message are filled by deserialization, but UpdateQoeConfig reads only data.
        /// </summary>
        public struct QoeConfigApiResult
        {
            public string code;
            public string message;
            public QoeConfig data;
        }

        /// <summary>
        /// Shared by UpdateQoeConfig and PostQoeReport.
        /// </summary>
        private static JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Returns the reply's data, or null when the request or parsing throws or the reply
        /// carries no data. The initial new QoeConfig is overwritten on every path.
        /// </summary>
        public static QoeConfig UpdateQoeConfig(string session, string host, int port, string hub)
        {
            QoeConfigRequest req = new QoeConfigRequest();
            req.endpoint_ip = host;
            req.endpoint_port = port;
            req.hub_name = hub;
            

            QoeConfig qoeConfig = new QoeConfig();
            using (var wc = new System.Net.WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Headers.Add("X-TOKEN", session);


                try
                {

                    string sendData = serializer.Serialize(req);
                    string json = wc.UploadString(DockAPI + "/dock/network/user_qoes/config", sendData);
                    qoeConfig = serializer.Deserialize<QoeConfigApiResult>(json).data;
                }
                catch (Exception)
                {
                    qoeConfig = null;
                }
            }
            return qoeConfig;
        }



        /// <summary>
        /// Upload failures are swallowed, so a failed report is simply lost. Serialization runs
        /// before the try, so its exceptions still reach the caller.
        /// </summary>
        public static void PostQoeReport(QoeReportData req, string session)
        {
                using (var wc = new System.Net.WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Headers.Add("X-TOKEN", session);


                string sendData = serializer.Serialize(req);
                try
                {
                    wc.UploadString(DockAPI + "/dock/network/user_qoes", sendData);
                }
                catch (Exception)
                {

                }
            }
        }

    }
}
