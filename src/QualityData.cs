/*
 * Plain data structs carry latency, packet loss and jitter figures. GatewayStat ties these figures
 * to an endpoint, node and terminal, and ApplicationStat ties them to one application.
 * QoeReportData bundles one GatewayStat with a list of ApplicationStat entries.
 */
using System.Collections.Generic;

namespace drarotix.app
{
    public struct BasicQoeData
    {
        public float latency;
        public float packet_loss;
        public float jitter;
    }

    public struct GatewayStat
    {
        public string endpoint_ip;
        public int endpoint_port;
        public string node_id;

        public float latency;
        public float packet_loss;
        public float jitter;

        public string username;
        public string terminal_version;
        public string terminal_type;

        public long ts;
    }


    public struct ApplicationStat
    {
        public string application_id;
        public string application_ip;
        public float latency;
        public float packet_loss;
        public float jitter;
        public long ts;
    }

    public struct QoeApplicationData
    {
        public string application_id;
        public string application_name;
        public string endpoint;
        public string nodeid;
    }

    public struct QoeReportData
    {
        public GatewayStat user_to_device;
        /// <summary>
        /// As a struct field, this list starts null, so it must be assigned before any entry is
        /// added.
        /// </summary>
        public List<ApplicationStat> user_to_application_list;
    }

}
