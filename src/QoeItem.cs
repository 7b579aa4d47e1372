/*
 * QoeSample records one ping result. QoeItem holds one monitored address with its sample queue,
 * its remaining lifetime in milliseconds and the time it was last visited. QoeManager updates
 * these on every pass.
 */
using System.Collections.Generic;

namespace drarotix.app
{
    public class QoeSample
    {
        public int ID;
        public long Latency;
        public int TTL;
        public bool Drop;
        public long Timestamp;

    }
    public class QoeItem
    {
        public string ID = string.Empty;
        public string Name = string.Empty;
        public string IP = string.Empty;
        public int Timeout = 1000;
        /// <summary>
        /// Counts down by the time elapsed between passes; a non-gateway item at zero or below is
        /// removed after the next report.
        /// </summary>
        public long TTL = 1800000;// 30분 TTL 값

        public float LatencyAvg = 0.0f;
        public float DropRateAvg = 0.0f;
        public float Jitter = 0.0f;

        public Queue<QoeSample> Items = new Queue<QoeSample>(128);

        public int LastID;

        public bool IsGateway = false;

        public long TimeStamp;
    }
}
