/*
 * Runs a background loop that measures network quality to the VPN gateway and to application
 * servers, and reports it to a remote service. Start stores the session and endpoint, then
 * launches the worker. Each pass may renew the CIDR list, looks for the gateway, scans the TCP and
 * UDP tables to add items for addresses inside known CIDRs, and pings every IPv4 item. At most
 * once per 150 seconds it posts averaged latency, jitter and loss. Stop clears the shared state
 * and aborts the worker.
 */
using drarotix.app.Utils.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography;
using System.Threading;

namespace drarotix.app
{

    /// <summary>
    /// One application from the server config. JavaScriptSerializer fills these public fields by
    /// name, and each CIDR string becomes a dpiData key.
    /// </summary>
    public class QoeApplication
    {
        public string application_id = "";
        public string application_name = "";
        public List<string> cidr_list = new List<string>();

    }
    /// <summary>
    /// The server's reply data. node_id and endpoint_ip are copied into every QoeApplicationData
    /// built from app_list.
    /// </summary>
    public class QoeConfig
    {
        public string node_id = "";
        public string endpoint_ip = "";
        public List<QoeApplication> app_list = new List<QoeApplication>();
    }

    public class QoeManager
    {
        #region singleton
        private static QoeManager _instance = null;
        private QoeManager() { }

        /// <summary>
        /// Finalizer that aborts the worker if it is still alive and disposes the shared Ping.
        /// </summary>
        ~QoeManager()
        {
            if (mainThread != null)
            {
                if (mainThread.IsAlive)
                    mainThread.Abort();
                mainThread = null;
            }
            QoeItems = null;
            ping.Dispose();
            ping = null;
        }

        /// <summary>
        /// Created lazily on first access; the private constructor leaves this as the only way to
        /// obtain an instance.
        /// </summary>
        public static QoeManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new QoeManager();
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Empty means no gateway has been found yet. MainThread calls RefreshGateway on every pass
        /// until this is set, and Stop resets it.
        /// </summary>
        private string vpnGateway = "";
        /// <summary>
        /// Counts consecutive passes spent without a gateway; it is reset to 0 once vpnGateway is
        /// set.
        /// </summary>
        int refreshGatewayRetry = 0;
        private Thread mainThread;
        private bool threadRunning = false;
        /// <summary>
        /// Pause in milliseconds after each pass. Each pinged item adds another second, so a pass
        /// with 3 IPv4 items takes about 18 s plus the time spent pinging.
        /// </summary>
        private const int tick = 15000;

        /// <summary>
        /// Config is renewed when renewConfigTick is 0 or 12, which means on the first pass and
        /// then on every 12th pass after it.
        /// </summary>
        private const int renewConfigTime = 12;
        private int renewConfigTick = 0;

        private QoeConfig config;
        /// <summary>
        /// Monitored items keyed by QoeItem.ID. The gateway uses the key "GATEWAY", and
        /// applications use their application_id.
        /// </summary>
        private Dictionary<string, QoeItem> QoeItems = new Dictionary<string, QoeItem>();

        /// <summary>
        /// Fetches the config with the stored session and endpoint, then adds a QoeApplicationData
        /// for each CIDR not already known. A null reply also sets config to null, so getStats
        /// skips reporting until a later renewal succeeds, while dpiData keeps its old entries.
        /// </summary>
        private void UpdateConfig()
        {
            config = ApiClient.UpdateQoeConfig(current_userInfo.Session, current_host, current_port, current_hub);
            if (config == null)
                return;

            foreach (var item in config.app_list)
            {
                foreach (var cidr in item.cidr_list)
                {
                    // The first application to claim a CIDR keeps it; later configs never replace
                    // or remove existing entries.
                    if (!dpiData.ContainsKey(cidr))
                    {
                        QoeApplicationData data = new QoeApplicationData();
                        data.application_id = item.application_id;
                        data.application_name = item.application_name;
                        data.endpoint = config.endpoint_ip;
                        data.nodeid = config.node_id;
                        dpiData[cidr] = data;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false and keeps the existing item when the ID is already present. As a result, a
        /// second IP of the same application is not monitored while the first one remains.
        /// </summary>
        public bool AddQoeItem(QoeItem item)
        {
            if (QoeItems.Keys.Contains(item.ID))
                return false;

            QoeItems.Add(item.ID, item);
            return true;
        }

        /// <summary>
        /// Looks for interfaces of numeric type 53 and records the first gateway address of the
        /// matching one. The gateway item is added once, because AddQoeItem refuses it on later
        /// calls. The method returns false in every case, so MainThread checks vpnGateway instead.
        /// </summary>
        public bool RefreshGateway()
        {
            foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
            {
                // NetworkInterfaceType has no named member for 53, so ToString yields the bare
                // number and this comparison matches that value.
                if (item.NetworkInterfaceType.ToString() == "53") // SE-VPN
                {
                    IPInterfaceProperties ip_properties = item.GetIPProperties();
                    if (ip_properties.GatewayAddresses.Count > 0)
                    {
                        vpnGateway = ip_properties.GatewayAddresses[0].Address.ToString();
                        // IsGateway and TTL 0 keep this item out of the expiry removal in
                        // getStats.
                        AddQoeItem(new QoeItem()
                        {
                            ID = "GATEWAY",
                            IsGateway = true,
                            IP = vpnGateway,
                            Name = "GATEWAY",
                            TimeStamp =DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                            TTL = 0,
                        });
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// Reports Unstarted while no thread exists, for example after Stop has set mainThread to
        /// null.
        /// </summary>
        public ThreadState ThreadState
        {
            get
            {
                if (mainThread == null)
                    return ThreadState.Unstarted;
                return mainThread.ThreadState;
            }
        }

        int startThreadRetry = 0;
        string current_host = string.Empty;
        string current_hub = string.Empty;
        UserInfo current_userInfo;
        int current_port = 0;

        /// <summary>
        /// The parameters are stored first, and a running worker reads them at its next config
        /// renewal or report. If the thread is already alive, nothing else happens. Otherwise the
        /// method waits 500 ms and calls itself again until the thread reports Running or
        /// startThreadRetry passes 5.
        /// </summary>
        public void Start(UserInfo info, string host, int port, string hub)
        {
            current_host = host;
            current_port = port;
            current_hub = hub;
            current_userInfo = info;
            // A new worker is created only when none exists; a non-null thread object is reused.
            if (mainThread == null)
            {
                mainThread = new Thread(new ThreadStart(MainThread));
                mainThread.Start();
            }

            if(mainThread.IsAlive)
            {
                return;
            }
            try
            {
                Thread.Sleep(500);
                if(mainThread.ThreadState == ThreadState.Running)
                {
                    startThreadRetry = 0;
                    threadRunning = true;
                    return;
                }
                else
                {
                    startThreadRetry++;
                    if (startThreadRetry > 5)
                        return;

                    Start(info, host, port, hub);
                }
            }
            catch(Exception)
            {
                threadRunning = false;
                if (startThreadRetry < 5)
                    Start(info, host, port, hub);
                return;
            }
        }

        /// <summary>
        /// Clears the items, the CIDR map and the gateway so that a later Start begins from an
        /// empty state. It then aborts the worker and drops the reference so that Start creates a
        /// new thread. The finally block clears config on every path through the try.
        /// </summary>
        public void Stop()
        {
            threadRunning = false;
            if (mainThread != null)
            {
                if (mainThread.IsAlive)
                {
                    if (mainThread.ThreadState == ThreadState.Stopped)
                        return;
                    try
                    {
                        QoeItems = new Dictionary<string, QoeItem>();
                        dpiData = new Dictionary<string, QoeApplicationData>();
                        vpnGateway = "";
                        mainThread.Abort();
                        mainThread = null;
                        return;
                    }
                    catch (ThreadAbortException ex)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        return;
                    }
                    finally
                    {
                        config = null;
                    }
                }
            }
        }

        /// <summary>
        /// One Ping instance shared by every send in MainThread and disposed by the finalizer.
        /// </summary>
        Ping ping = new Ping();

        /// <summary>
        /// True only for strings that parse as IPv4 addresses, the only kind MainThread pings.
        /// </summary>
        private bool isIPV4(string str)
        {
            System.Net.IPAddress ip = null;

            return System.Net.IPAddress.TryParse(str, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Tests the address against each CIDR key in dpiData. On the first match it adds an item
        /// for that application with the default 30-minute TTL and returns true, even if AddQoeItem
        /// refused a duplicate ID. Keys that fail to parse are skipped by the catch.
        /// </summary>
        private bool IPinCIDR(System.Net.IPAddress ip)
        {
            foreach (var cidr in dpiData.Keys)
            {
                try
                {
                    System.Net.IPNetwork network = System.Net.IPNetwork.Parse(cidr);
                    if (network.Contains(ip))
                    {
                        QoeApplicationData app = dpiData[cidr];
                        AddQoeItem(new QoeItem()
                        {
                            IP = ip.ToString(),
                            ID = app.application_id,
                            Name = app.application_name,
                            TimeStamp = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                        });
                        return true;
                    }
                }
                catch(Exception ex)
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps each CIDR string to its application data; UpdateConfig fills it and IPinCIDR reads
        /// it. The two lists below are buffers that getStats clears and reuses on each report.
        /// </summary>
        Dictionary<string, QoeApplicationData> dpiData = new Dictionary<string, QoeApplicationData>();
        List<ApplicationStat> appStats = new List<ApplicationStat>();
        List<string> qoeToRemove = new List<string>();
        private void NetStat()
        {
            GetAllConnections.MIB_TCPROW_OWNER_PID[] tcp = GetAllConnections.GetAllTcpConnections();
            GetAllConnections.MIB_UDPROW_OWNER_PID[] udp = GetAllConnections.GetAllUdpConnections();

            foreach (var item in tcp)
            {
                if(item.LocalAddress.Address != 0 &&
                    item.RemoteAddress.Address != 0 && 
                    item.RemoteAddress.Address != System.Net.IPAddress.Loopback.Address &&
                    item.state != (uint)GetAllConnections.TCP_CONNECTION_STATE.Listen)
                {
                    IPinCIDR(item.RemoteAddress);
                }
            }

            foreach (var item in udp)
            {
                if(item.LocalAddress.Address != 0&&item.LocalAddress.Address!=System.Net.IPAddress.Loopback.Address)
                {
                    IPinCIDR(item.LocalAddress);
                }
            }
        }

        struct BasicQoeData 
        {
            public float jitter;
            public float packet_loss;
            public float latency;
        }

        /// <summary>
        /// Averages the item's whole sample queue. Jitter sums the latency change between
        /// neighbouring samples where both are positive, then divides by the total sample count.
        /// Latency averages only the non-dropped samples, and loss is the percentage dropped.
        /// Example: 10, 30, drop, 20 gives jitter 20/4 = 5, latency 60/3 = 20 and loss 1/4×100 =
        /// 25. An empty queue returns all zeros.
        /// </summary>
        private BasicQoeData getBasicQoeData(QoeItem qoe)
        {
            BasicQoeData re = new BasicQoeData();

            float latency_sum = 0.0f;
            float jitter_sum = 0.0f;
            int drop_sum = 0;

            var items = qoe.Items.ToList();
            if(items.Count > 0)
            {
                for(int i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    float d = 0.0f;
                    // jitter
                    if (i > 0)
                    {
                        var previous = items[i - 1];

                        if(previous.Latency > it.Latency && previous.Latency > 0 && it.Latency>0)
                        {
                            d = previous.Latency - it.Latency;
                        }

                        if (previous.Latency < it.Latency && previous.Latency > 0 && it.Latency > 0)
                        {
                            d = it.Latency - previous.Latency;
                        }

                    }
                    jitter_sum += d;

                    latency_sum += items[i].Latency;

                    if(it.Drop)
                    {
                        drop_sum++;
                    }
                }
                // When every sample dropped, the divisor would be zero, so latency is reported as
                // 0.
                re.latency = (drop_sum < items.Count) ? latency_sum / (items.Count - drop_sum) : 0.0f;
                re.jitter = jitter_sum / items.Count;
                re.packet_loss = (float)drop_sum / items.Count * 100.0f;

                re.jitter = (re.jitter < 0.0f) ? 0.0f : re.jitter;

            }


            return re;
        }

        /// <summary>
        /// Builds and posts one report: gateway figures from the GATEWAY item, plus one
        /// ApplicationStat per other item. Expired items are removed only after posting, so they
        /// still appear in this last report. Returns without reporting while config is null.
        /// </summary>
        private void getStats()
        {
            if (config == null)
                return;

            gwStat.node_id = config.node_id;
            
            gwStat.endpoint_ip = current_host;
            gwStat.endpoint_port = current_port;
            // The version string is fixed here rather than read from the assembly, as NeedUpdate
            // does.
            gwStat.terminal_version = "3.0.0.0";
            gwStat.terminal_type = "Windows";

            gwStat.username = current_userInfo.UserName;
            gwStat.ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            if(QoeItems.ContainsKey("GATEWAY"))
            {
                var g = getBasicQoeData(QoeItems["GATEWAY"]);
                gwStat.jitter = g.jitter;
                gwStat.packet_loss = g.packet_loss;
                gwStat.latency = g.latency;
            }

            appStats.Clear();

            // Expired keys are collected and removed after the loop because a Dictionary cannot be
            // changed while it is being enumerated.
            qoeToRemove.Clear();
            foreach(var de in QoeItems)
            {
                if(de.Key != "GATEWAY")
                {
                    var appStat = getBasicQoeData(de.Value);

                    ApplicationStat aps = new ApplicationStat();
                    aps.jitter = appStat.jitter;
                    aps.latency = appStat.latency;
                    aps.packet_loss = appStat.packet_loss;
                    aps.application_ip = de.Value.IP;
                    aps.application_id = de.Value.ID;

                    aps.ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    appStats.Add(aps);

                    if (!de.Value.IsGateway)
                    {
                        if(de.Value.TTL <=0)
                        {
                            qoeToRemove.Add(de.Key);
                        }
                    }

                }
            }
            reportStatData.user_to_application_list = appStats;
            reportStatData.user_to_device = gwStat;

            ApiClient.PostQoeReport(reportStatData, current_userInfo.Session);

            foreach(var key in qoeToRemove)
            {
                try
                {
                    QoeItems.Remove(key);
                }
                catch
                {

                }
            }
        }
        long lastReport = 0;
        /// <summary>
        /// Reports on the first call, then only when more than 150000 ms have passed since the last
        /// report. Because this runs once per pass, the real interval ends at the first pass after
        /// that limit.
        /// </summary>
        private void ReportStats()
        {
            long current = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            if(lastReport != 0)
            {
                if (current - lastReport > 150000) // 150초 간격으로 report 하기
                {
                    lastReport = current;
                    getStats();
                }
            }
            else
            {
                lastReport = current;
                getStats();
            }
        }

        QoeReportData reportStatData;
        GatewayStat gwStat;

        long lastUpdatetime = 0;

        /// <summary>
        /// Worker loop. Its run condition is read once before the loop, so the loop continues until
        /// Stop or the finalizer aborts the thread.
        /// </summary>
        private void MainThread()
        {
            bool continue_to_run = ((mainThread != null) && ThreadState == ThreadState.Running);

            while (continue_to_run)
            {
                // With renewConfigTick starting at 0, the first pass renews, ticks 1 to 11 skip,
                // and tick 12 renews and resets.
                if(renewConfigTick == renewConfigTime || renewConfigTick == 0)
                {
                    renewConfigTick = 0;
                    UpdateConfig();
                }
                renewConfigTick++;
                if (vpnGateway == "")
                {
                    RefreshGateway();
                    refreshGatewayRetry++;
                }
                else
                {
                    refreshGatewayRetry = 0;
                }

                // Net Stat
                NetStat();

                foreach (var qoe in QoeItems)
                {
                    QoeItem item = qoe.Value;

                    // TTL drops by the time since the item's last visit; a new item's TimeStamp is
                    // its creation time. App items start at 1800000, so they expire about 30
                    // minutes after creation and are removed at the next report.
                    long currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();


                    long elapsed = currentTime - item.TimeStamp;
                    item.TTL = item.TTL - elapsed;

                    item.TimeStamp = currentTime;
                    if (isIPV4(item.IP))
                    {
                        // Blocks for up to item.Timeout milliseconds, which is 1000 by default.
                        var pr = ping.Send(item.IP, item.Timeout);
                        QoeSample sample = new QoeSample();
                        sample.ID = item.LastID + 1;
                        sample.Timestamp = currentTime;
                        // Failed pings are stored as drops with latency 0, which getBasicQoeData
                        // leaves out of latency and jitter.
                        if (pr.Status == IPStatus.Success)
                        {
                            sample.TTL = pr.Options.Ttl;
                            sample.Latency = pr.RoundtripTime;
                        }
                        else
                        {
                            sample.Latency = 0;
                            sample.TTL = 0;
                            sample.Drop = true;
                        }

                        item.Items.Enqueue(sample);
                        // One second between pings, so each pass grows longer with the number of
                        // IPv4 items.
                        Thread.Sleep(1000);
                    }
                }


                ReportStats();

                Thread.Sleep(tick);
            }

            return;
        }
    }
}
