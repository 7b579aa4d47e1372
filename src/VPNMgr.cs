/*
 * Keeps one process-wide manager that reaches the VPN client API through two separate channels on
 * the same port, one for polling and one for commands. A polling thread reads the account until
 * one is found. After that it reads the connection status every second, derives transfer rates,
 * raises the connected or disconnected callback, and retries connecting when a user-requested
 * connection drops and Reconnect is set. Public command methods only enqueue tasks, and a command
 * thread runs them one at a time in order. Unload disposes the instance, stopping both threads and
 * releasing the channels.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;

using SoftEtherApi;
using SoftEtherApi.Api;
using SoftEtherApi.SoftEtherModel;


namespace drarotix.app
{
    /// <summary>
    /// Only Instance creates this object. The private constructor opens both channels and starts
    /// the threads, so the first Instance access has these side effects.
    /// </summary>
    public class VPNMgr : IDisposable
    {
        private static VPNMgr _instance = null;
        private Account account = null;
        private AccountConnectionStatus connectionStatus = null;
        private VPNConnectionStatus status = VPNConnectionStatus.Disconnected;
        /// <summary>
        /// Sent and Recv keep the byte totals from the previous poll. Upload and Download hold the
        /// growth since then times eight, which is bits over one poll interval.
        /// </summary>
        private VPNStat stat = new VPNStat()
        {
            Upload = 0,
            Download = 0,
            Recv = 0,
            Sent = 0,
        };

        /// <summary>
        /// Both channels are created with this same port.
        /// </summary>
        private int port = 19931;
        private bool isRunning = false;
        /// <summary>
        /// Separate channel and API pairs keep status polling and queued commands off a shared
        /// channel.
        /// </summary>
        private CorClient readChannel = null;
        private CorClient commandChannel = null;
        private SoftEtherClientAPI readAPI = null;
        private SoftEtherClientAPI commandAPI = null;
        private Thread mainThread = null;
        private Thread commandThread = null;

        public delegate void StatusChange(object sender, VPNConnectionStatus status);
        public StatusChange OnConnected = null;
        public StatusChange OnDisconnected = null;
        /// <summary>
        /// Set when a queued Connect task runs and cleared when a Disconnect task runs or retries
        /// run out; automatic reconnection is attempted only while it is true.
        /// </summary>
        bool adminConnect = false;
        bool reconnect = false;
        /// <summary>
        /// Counts reconnect attempts since the last drop. A connected poll with retry above zero
        /// queues AddRouters and resets the count.
        /// </summary>
        int retry = 0;


        private VPNMgr()
        {
            readChannel = new CorClient(port);
            commandChannel = new CorClient(port);

            readAPI = new SoftEtherClientAPI(readChannel);
            commandAPI = new SoftEtherClientAPI(commandChannel);

            // Both loops exit once they see isRunning false, so it must be true before the threads
            // start.
            isRunning = true;
            StartThread();
        }

        //  Properties
        static public VPNMgr Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new VPNMgr();
                }
                return _instance;
            }
        }

        public Account Account
        {
            get
            {
                if (account == null)
                {
                    return null;
                }
                return account;
            }
        }

        /// <summary>
        /// Returns null until an account has been read, even if a status is held.
        /// </summary>
        public AccountConnectionStatus ConnectionStatus
        {
            get
            {
                if (account == null || connectionStatus == null)
                {
                    return null;
                }
                return connectionStatus;
            }
        }

        public VPNStat Stat
        {
            get { return stat; }
        }

        public VPNConnectionStatus Status
        {
            get { return status; }
        }

        public bool Reconnect
        {
            get { return reconnect; }
            set { reconnect = value; }
        }

        //  Thread Control
        private void StartThread()
        {
            // Each thread object is created once and started only if it is not already alive.
            if (mainThread == null) mainThread = new Thread(MainThread);
            if (mainThread.IsAlive == false) mainThread.Start();

            if (commandThread == null) commandThread = new Thread(CommandThread);
            if (commandThread.IsAlive == false) commandThread.Start();
        }


        private void StopThread()
        {
            if (mainThread != null && mainThread.IsAlive)
            {
                // Abort raises ThreadAbortException inside the loop. Join waits for each thread to
                // end before isRunning is cleared.
                mainThread.Abort();
                mainThread.Join();
            }

            if (commandThread != null && commandThread.IsAlive)
            {
                commandThread.Abort();
                commandThread.Join();
            }
            isRunning = false;
        }


        private void CommandThread()
        {
            while (isRunning)
            {
                // Dispose sets commandQueue to null, which ends this thread.
                if (commandQueue == null) return;
                while (commandQueue.Count > 0)
                {
                    commandQueue.TryDequeue(out Task task);

                    if (task != null)
                    {
                        // Each task runs synchronously on a new thread, which lets the task set
                        // that thread's name; a thread's name can be set only once. Wait blocks
                        // until the task finishes, so commands never overlap and run in enqueue
                        // order. A task that throws surfaces here as AggregateException and is
                        // dropped.
                        new Thread(task.RunSynchronously).Start();
                        try
                        {
                            task.Wait();
                        }
                        catch (AggregateException) { }
                    }
                }
                // Idle delay between checks of an empty queue.
                Thread.Sleep(50);
            }
        }

        private void MainThread()
        {
            while (isRunning)
            {
                // This sleep sets the poll period, which is also the interval the rate figures
                // cover.
                Thread.Sleep(1000);

                // Until an account is found, each pass only retries GetAccount and reads no
                // status.
                if (account == null)
                {
                    account = readAPI.GetAccount();
                }
                else
                {
                    if (readAPI == null || commandAPI == null || readChannel == null || commandChannel == null)
                    {
                        return;
                    }

                    connectionStatus = readAPI.GetAccountStatus();

                    // A null status becomes Unknow and raises neither callback.
                    if (connectionStatus == null)
                    {
                        status = VPNConnectionStatus.Unknow;
                    }
                    else if (connectionStatus.Connected == true)
                    {
                        if (retry > 0)
                        {
                            AddRouters();
                            retry = 0;
                        }
                        status = VPNConnectionStatus.Connected;
                        // Math.Min guards against a counter that went down. Example: Sent was 1000
                        // and the new total is 1500, so Upload is 500 * 8 = 4000. If the total
                        // resets to 200, Math.Min gives 200 and Upload is 0. The first connected
                        // poll has Sent at 0, so the whole total counts.
                        stat.Upload = (connectionStatus.TotalSendSize - Math.Min(stat.Sent, connectionStatus.TotalSendSize)) * 8;
                        stat.Download = (connectionStatus.TotalRecvSize - Math.Min(stat.Recv, connectionStatus.TotalRecvSize)) * 8;
                        stat.Sent = connectionStatus.TotalSendSize;
                        stat.Recv = connectionStatus.TotalRecvSize;

                        if (OnConnected != null)
                        {
                            // Raised on every connected poll, not only on a change of state, so
                            // handlers must tolerate repeats.
                            OnConnected.Invoke(this, status);
                        }
                    }
                    else if (connectionStatus.Connected == false)
                    {
                        status = VPNConnectionStatus.Disconnected;

                        if (OnDisconnected != null)
                        {
                            OnDisconnected.Invoke(this, status);
                        }

                        // Reconnecting needs both a user-issued Connect and Reconnect set. With
                        // retry at 14, one more attempt runs and retry reaches 15. The next
                        // disconnected poll clears retry and adminConnect, which stops retrying
                        // until Connect is called again. The 3 second sleep also delays the next
                        // poll.
                        if (adminConnect == true)
                        {
                            if (reconnect)
                            {
                                if (retry < 15)
                                {
                                    Thread.Sleep(3000);
                                    Connect();
                                    retry++;
                                }
                                else
                                {
                                    retry = 0;
                                    adminConnect = false;
                                }
                            }
                        }
                    }
                }
            }
        }


        //
        // Queue command
        //

        public void Register(string host, uint _port, string hub, string user, string password)
        {

            // A call within 1000 ms of the last accepted Register is dropped. The stopwatch is
            // idle before the first call, so that call always passes.
            if (registerWatch.IsRunning && registerWatch.ElapsedMilliseconds < 1000)
            {
                return;
            }
            registerWatch.Restart();

            commandQueue.Enqueue(new Task(() =>
            {
                Thread.CurrentThread.Name = $"Register - {host}, {hub}, {user}";
                // Runs later on the command thread, with the arguments captured when Register was
                // called.
                commandAPI.Register(host, _port, hub, user, password);
            }));
        }

        ConcurrentQueue<Task> commandQueue = new ConcurrentQueue<Task>();
        System.Diagnostics.Stopwatch registerWatch = new System.Diagnostics.Stopwatch();

        public void SetRules(string msg)
        {
            // Same one-second debounce as Register, with its own stopwatch.
            if (setruleWatch.IsRunning && setruleWatch.ElapsedMilliseconds < 1000)
            {
                return;
            }
            setruleWatch.Restart();

            commandQueue.Enqueue(new Task(() =>
            {
                // lastrules records the rule when the task runs, not when SetRules is called. The
                // task then waits 2 seconds before sending it, which also holds up every command
                // queued behind it.
                lastrules = msg;
                Thread.CurrentThread.Name = $"VPN SetRules - {msg}";
                Thread.Sleep(2000);
                commandAPI.CorSetRule(msg);
            }));
        }

        System.Diagnostics.Stopwatch setruleWatch = new System.Diagnostics.Stopwatch();
        string lastrules = "";

        public void Connect()
        {
            if (connectWatch.IsRunning && connectWatch.ElapsedMilliseconds < 1000)
            {
                return;
            }
            connectWatch.Restart();

            commandQueue.Enqueue(new Task(() =>
            {
                // adminConnect becomes true only when the task runs, and from then on MainThread
                // treats drops as reconnectable. MainThread's own retries also come through here.
                adminConnect = true;
                Thread.CurrentThread.Name = $"Connect VPN";
                commandAPI.Connect();
            }));
        }
        System.Diagnostics.Stopwatch connectWatch = new System.Diagnostics.Stopwatch();


        public void Disconnect()
        {
            if (disconnectWatch.IsRunning && disconnectWatch.ElapsedMilliseconds < 1000)
            {
                return;
            }
            disconnectWatch.Restart();

            commandQueue.Enqueue(new Task(() =>
            {
                // Clearing adminConnect before disconnecting keeps the resulting drop from
                // triggering automatic reconnection.
                adminConnect = false;
                Thread.CurrentThread.Name = $"Disconnect";
                commandAPI.DisConnect();
            }));
        }
        System.Diagnostics.Stopwatch disconnectWatch = new System.Diagnostics.Stopwatch();

        public void AddRouters()
        {
            // There is no debounce here, so each call queues another task; MainThread calls this
            // after a successful reconnect.
            commandQueue.Enqueue(new Task(() =>
            {
                Thread.CurrentThread.Name = $"Add Routers";
                commandAPI.AddRouters();
            }));
        }

        public void FlushRouters()
        {
            // Like AddRouters, this method queues without a debounce.
            commandQueue.Enqueue(new Task(() =>
            {
                Thread.CurrentThread.Name = $"Flush Routers";
                commandAPI.FlushRouters();
            }));
        }

        //  Cleanup
        public void Dispose()
        {
            // Clear command queue
            while (commandQueue.TryDequeue(out _)) { }

            // Stop all thread
            StopThread();


            // Fields are cleared only after StopThread has ended both loops.
            if (mainThread != null)
            {
                mainThread = null;
            }

            if (commandThread != null)
            {
                commandThread = null;
            }

            if (commandQueue != null)
            {
                commandQueue = null;
            }

            if (commandAPI != null)
            {
                commandAPI = null;
            }

            if (readAPI != null)
            {
                readAPI = null;
            }

            if (commandChannel != null)
            {
                // Only the two channels are disposed; the API wrappers are just dropped.
                commandChannel.Dispose();
                commandChannel = null;
            }

            if (readChannel != null)
            {
                readChannel.Dispose();
                readChannel = null;
            }
        }

        public static void Unload()
        {
            // Clearing _instance lets the next Instance access build a fresh manager with new
            // channels and threads. If Dispose throws, the exception is swallowed and _instance
            // keeps its old value.
            if (_instance != null)
            {
                try
                {
                    _instance.Dispose();
                    _instance = null;
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
