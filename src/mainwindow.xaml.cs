/*
 * Hosts a WebView2 browser that shows a local web UI, served from the assets folder under the
 * virtual host cor.local, and bridges that page to the app's VPN manager. The page posts JSON
 * messages with an "action" field, and the handler routes them to methods that store credentials,
 * register a VPN profile, set rules, connect, disconnect or change settings, most of them on
 * background tasks. Results go back to the page as window.$vpn script calls. Saved credentials are
 * read from the current user's registry key in the constructor and are pushed into the page's form
 * each time the home page finishes loading. Closing only hides the window, and a custom window
 * message brings it back.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Runtime;
using System.Collections.Generic;

namespace drarotix.app
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Owning application; supplies UserInfo, VPNMgr, the registry key name and the user data
        /// folder.
        /// </summary>
        private App app;
        private SetRuleObj ruleObj;
        /// <summary>
        /// Last profile posted by the page; Connect later reads its host, port and the part of
        /// username after '@'.
        /// </summary>
        private VpnProfile profile;
        /// <summary>
        /// Script text read from assets/inject.js, run on every page outside cor.local.
        /// </summary>
        private string inject;
        private WebView2 webView;
        /// <summary>
        /// Set by Connect and cleared on success, on timeout or by Disconnect; the connect loop
        /// polls it from a worker thread, and UpdateViewStatus uses it to choose between connecting
        /// and disconnected.
        /// </summary>
        private bool connecting;
        private bool reconnect;
        /// <summary>
        /// Last state pushed to the page, so onconnecting is sent only once while a connection
        /// attempt lasts.
        /// </summary>
        private VPNViewStatus laststat;

        public MainWindow(App application)
        {
            this.app = application;
            this.profile = new VpnProfile();
            this.ruleObj = new SetRuleObj();
            // The file must exist beside the executable; File.ReadAllText throws otherwise and the
            // window is never built.
            this.inject = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets/inject.js"));

            // Only fills app.UserInfo, which the form fill reads later, so it can run before the
            // controls exist.
            this.LoadCredential();

            InitializeComponent();

            // The browser itself is created in the Loaded handler, so it does not exist until the
            // window is first shown.
            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
            this.Title = this.app.AppName;
            this.Icon = this.app.WindowIcon;

            //initialize window size
            if (SystemParameters.PrimaryScreenHeight <= 800 && this.Height != 600)
            {
                // On screens 800 pixels tall or less the window is shrunk to 300 by 600 unless its
                // height is already 600.
                this.Height = 600;
                this.Width = 300;
            }
        }

        /// <summary>
        /// Runs synchronously up to the first await, so webView is assigned before
        /// MainWindow_Loaded adds it to the panel. Handlers are attached before
        /// EnsureCoreWebView2Async, so the initialization handler maps cor.local before GoHome sets
        /// the address.
        /// </summary>
        private async void webViewInit()
        {
            this.webView = new WebView2();
            // Browser profile data lives under the app's user data folder, so cookies and storage
            // persist between runs.
            var webviewDataDir = System.IO.Path.Combine(this.app.AppUserData, "webview");
            this.webView.CoreWebView2InitializationCompleted += this.WebView_CoreWebView2InitializationCompleted;
            this.webView.WebMessageReceived += this.WebView_WebMessageReceived;
            this.webView.NavigationCompleted += this.WebView_NavigationCompleted;
            this.webView.NavigationStarting += this.WebView_NavigationStarting;

            // A null browser folder makes WebView2 use the installed runtime; the third argument
            // leaves default options.
            var env = await CoreWebView2Environment.CreateAsync(null, webviewDataDir, null);
            await this.webView.EnsureCoreWebView2Async(env);

            this.GoHome();
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!this.webView.Source.ToString().StartsWith("https://cor.local/"))
            {
                this.webView.ExecuteScriptAsync(this.inject);
            }
            else
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string userdevice = serializer.Serialize(this.app.UserInfo.DeviceInfo);
                // Each value is serialized to a JSON string literal, so quotes in a password
                // cannot break the script, and null becomes "". Device info is serialized twice,
                // so the page receives a string holding JSON rather than an object: {"name":"pc"}
                // arrives as "{\"name\":\"pc\"}".
                string script = string.Format("window.$vpn.fillform({0}, {1},{2},{3}, {4})",
                    serializer.Serialize(this.app.UserInfo.UserName ?? ""), serializer.Serialize(this.app.UserInfo.Password ?? ""),
                    serializer.Serialize(this.app.UserInfo.Session ?? ""), serializer.Serialize(this.app.UserInfo.CallbackData ?? ""),
                    serializer.Serialize(userdevice));
                this.webView.ExecuteScriptAsync(script);
            }
        }

        /// <summary>
        /// Runs the inject script at navigation start too, so outside pages get it both at start
        /// and at completion; neither call is awaited.
        /// </summary>
        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!e.Uri.ToString().Contains("cor.local"))
            {
                this.webView.ExecuteScriptAsync(this.inject);
            }
        }

        private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The page must post a string; the full JSON text is kept for handlers that
            // deserialize it into their own model.
            var jsonText = e.TryGetWebMessageAsString();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> raw = serializer.Deserialize<Dictionary<string, object>>(jsonText);

            // Messages that deserialize to null or have no "action" key are ignored.
            if (raw != null && raw.ContainsKey("action"))
            {
                string action = raw["action"].ToString();

                // pages outside cor.local only get the injected way back home
                if (action != "gohome" && !e.Source.StartsWith("https://cor.local/"))
                {
                    return;
                }

                // Actions are matched case-sensitively and unknown ones fall through. Connect
                // updates the page on the UI thread before starting its task, GoHome and Logout
                // run synchronously, and the others queue background tasks and return at once.
                switch (action)
                {
                    case "register":
                        this.RegisterVPNProfile(jsonText);
                        break;
                    case "setrules":
                        this.SetRule(jsonText);
                        break;
                    case "disconnect":
                        this.Disconnect();
                        break;
                    case "connect":
                        this.Connect();
                        break; 
                    case "gohome":
                        this.GoHome();
                        break;
                    case "auth":
                        this.AuthVPNCredentials(raw);
                        break;
                    case "globalsettings":
                        this.GlobalSettings(jsonText);
                        break;
                    case "logout":
                        this.Logout();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// close window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the process and browser alive; the window returns through
            // WM_SHOWME.
            e.Cancel = true;
            this.Hide();
        }

        // re-open window there are two instance already running
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook is added here because the window handle exists only after source
            // initialization.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Restores and raises the window on WM_SHOWME. handled is never set, so every message,
        /// this one included, still reaches default processing, and Topmost stays true afterwards.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == NativeMethods.WM_SHOWME)
            {
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }

                this.Show();
                this.Topmost = true;
            }

            return IntPtr.Zero;
        }

        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Manual Disable default context menu.
            this.webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            this.webView.CoreWebView2.SetVirtualHostNameToFolderMapping("cor.local", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"),
                CoreWebView2HostResourceAccessKind.Allow);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.webViewInit();
            // Cleared so the browser is the only child of the dock panel.
            this.container1.Children.Clear();
            this.webView.SetValue(DockPanel.DockProperty, Dock.Left);
            this.container1.Children.Add(this.webView);
        }

        private void Logout() 
        {
            // Removes the stored values first, then blanks the in-memory fields the form fill
            // reads.
            this.ClearCredential();
            this.app.UserInfo.CallbackData = "";
            this.app.UserInfo.Session = "";
            this.app.UserInfo.UserName = "";
            this.app.UserInfo.Password = "";
        }

        private void GoHome()
        {
            // Completing this navigation triggers the form fill in WebView_NavigationCompleted.
            this.webView.Source = new Uri("https://cor.local/index.html");
        }

        private void SetRule(string msg)
        {
            // The raw message text, action key included, is handed to VPNMgr.SetRules on a pool
            // thread.
            Task.Factory.StartNew(() => this.app.VPNMgr.SetRules(msg));
        }
      
        #region handle user credential and profile

        /// <summary>
        /// JSON text, UTF-8 bytes, then DPAPI with CurrentUser scope and no extra entropy, so only
        /// the same Windows user can read it back.
        /// </summary>
        private byte[] CredToBinary(CorCredential cred)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            return ProtectedData.Protect(Encoding.UTF8.GetBytes(serializer.Serialize(cred)), null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Reverses CredToBinary; if Unprotect throws CryptographicException the bytes are parsed
        /// as plain UTF-8 JSON, and any other failure, bad JSON included, returns null.
        /// </summary>
        private CorCredential BinaryToCred(byte[] data)
        {
            try
            {
                var serializer = new JavaScriptSerializer();

                try
                {
                    data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException) { } // saved before it was protected

                return serializer.Deserialize<CorCredential>(Encoding.UTF8.GetString(data));
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes two values under HKCU and app.RegistryKey: "login" holds the session string as
        /// text and "data" the protected blob as binary. A null credential writes nothing.
        /// </summary>
        private void SaveCredential(CorCredential cred)
        {
            if (cred != null)
            {
                var baseKey = Registry.CurrentUser;
                // Creates the key if absent and opens it writable.
                var regKey = baseKey.CreateSubKey(this.app.RegistryKey, true);

                regKey.SetValue("login", cred.session);
                regKey.SetValue("data", this.CredToBinary(cred));
                regKey.Close();
                baseKey.Close();
            }
        }

        private void ClearCredential()
        {
            var baseKey = Registry.CurrentUser;

            if (baseKey != null)
            {
                var regKey = baseKey.OpenSubKey(this.app.RegistryKey, true);

                if (regKey != null)
                {
                    // DeleteValue throws when a value is absent; the empty catch swallows it, so a
                    // missing "login" value also leaves "data" in place.
                    try
                    {
                        regKey.DeleteValue("login");
                        regKey.DeleteValue("data");
                    }
                    catch { }
                    finally
                    {
                        regKey.Close();
                        baseKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads "data" from a read-only key; if it is absent, not binary or cannot be decoded,
        /// UserInfo keeps its previous values.
        /// </summary>
        private void LoadCredential()
        {
            var baseKey = Registry.CurrentUser;

            if (baseKey != null)
            {

                var regKey = baseKey.OpenSubKey(this.app.RegistryKey);

                if (regKey != null)
                {
                    try
                    {
                        byte[] input = (byte[])regKey.GetValue("data");

                        if (input == null)
                        {
                            // Returning inside try still runs the finally that closes both keys.
                            return;
                        }

                        CorCredential obj = this.BinaryToCred(input);

                        if (obj != null)
                        {
                            this.app.UserInfo.Session = obj.session;
                            this.app.UserInfo.UserName = obj.username;
                            this.app.UserInfo.Password = obj.password;
                            this.app.UserInfo.Account = obj.account;
                            this.app.UserInfo.CallbackData = obj.callbackData;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    finally
                    {
                        regKey.Close();
                        baseKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// On a pool thread, copies each key present in the message into UserInfo through ToString,
        /// leaving absent keys at their previous values, then saves the whole current UserInfo with
        /// action "auth". A JSON null value makes ToString throw, which the empty catch swallows,
        /// skipping later fields and the save.
        /// </summary>
        private void AuthVPNCredentials(Dictionary<string, object> dict)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (dict != null)
                    {
                        if (dict.ContainsKey("session"))
                        {
                            this.app.UserInfo.Session = dict["session"].ToString();
                        }

                        if (dict.ContainsKey("username"))
                        {
                            this.app.UserInfo.UserName = dict["username"].ToString();
                        }

                        if (dict.ContainsKey("password"))
                        {
                            this.app.UserInfo.Password = dict["password"].ToString();
                        }

                        if (dict.ContainsKey("account"))
                        {
                            this.app.UserInfo.Account = dict["account"].ToString();
                        }

                        if (dict.ContainsKey("callbackData"))
                        {
                            this.app.UserInfo.CallbackData = dict["callbackData"].ToString();
                        }

                        this.SaveCredential(new CorCredential()
                        {
                            account = this.app.UserInfo.Account,
                            callbackData = this.app.UserInfo.CallbackData,
                            username = this.app.UserInfo.UserName,
                            password = this.app.UserInfo.Password,
                            session = this.app.UserInfo.Session,
                            action = "auth"
                        });
                    }
                }
                catch (Exception ex) { }
            });
        }

        /// <summary>
        /// Replaces profile with the deserialized message, then splits username at '@':
        /// "user1@hubA" gives user "user1" and hub "hubA". Without '@', index 1 throws, the catch
        /// swallows it and Register is not called, though profile is already replaced.
        /// </summary>
        private void RegisterVPNProfile(string msg)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    this.profile = serializer.Deserialize<VpnProfile>(msg);

                    var user = this.profile.username.Split('@')[0];
                    var hub = this.profile.username.Split('@')[1];

                    // The port conversion runs inside this inner task, outside the surrounding
                    // try, so a negative port faults only that task.
                    Task.Factory.StartNew(() => this.app.VPNMgr.Register(this.profile.host, Convert.ToUInt32(this.profile.port), hub, user, this.profile.password));
                }
                catch (Exception e)
                {
                }
            });
        }

        #endregion

        #region connect vpn

        private void Connect()
        {
            // With connecting already true, the next call sends onconnecting.
            this.connecting = true;
            //wait for registry status
            this.UpdateViewStatus(false);

            Task.Factory.StartNew(() =>
            {
                // After 100 ms, calls Connect and polls Status once a second. count is checked
                // before it is incremented, so the 20th pass sees 19, which exceeds 18, and gives
                // up after about 20 seconds.
                Thread.Sleep(100);
                this.app.VPNMgr.Connect();
                int count = 0;
             
                while (this.connecting)
                {
                    Thread.Sleep(1000);
                    // timer to 20s when user stop connecting
                    if (count > 18 || !this.connecting)
                    {
                        this.app.VPNMgr.Disconnect();
                        this.connecting = false;
                        // The browser belongs to the UI thread, so page updates from this task go
                        // through the Dispatcher.
                        this.Dispatcher.InvokeAsync(() => this.UpdateViewStatus(false));
                        break;
                    }

                    if (this.app.VPNMgr.Status == VPNConnectionStatus.Connected)
                    {
                        this.Dispatcher.InvokeAsync(() => this.UpdateViewStatus(true));
                        // On success routes are added and QoE monitoring starts with the profile's
                        // host, port and hub.
                        this.app.VPNMgr.AddRouters();
                        this.connecting = false;

                        // set qoe to monitor vpn health after vpn connected
                        QoeManager.Instance.Start(this.app.UserInfo, this.profile.host, this.profile.port,
                            this.profile.username.Split('@')[1]);
                        break;
                    }

                    count++;
                }
            });
        }

        /// <summary>
        /// Clearing connecting first stops a running connect loop at its next check. Turning off
        /// VPNMgr.Reconnect holds until the next globalsettings message sets it again.
        /// </summary>
        private void Disconnect()
        {
            Task.Factory.StartNew(() =>
            {
                this.connecting = false;
                this.app.VPNMgr.Disconnect();
                this.app.VPNMgr.FlushRouters();
                this.app.VPNMgr.Reconnect = false;
                QoeManager.Instance.Stop();
          
                this.Dispatcher.InvokeAsync(() => this.UpdateViewStatus(false));
            });
        }

        private void GlobalSettings(string msg)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // A message without "reconnect" deserializes to false.
                    GlobalSettings settings = serializer.Deserialize<GlobalSettings>(msg);

                    if (settings != null)
                    {
                        this.reconnect = settings.reconnect;
                        this.app.VPNMgr.Reconnect = this.reconnect;
                    }
                }
                catch (Exception e)
                {
                }
            });
        }

        /// <summary>
        /// Must run on the UI thread. true sends onconnected and the traffic counters on every
        /// call, so repeated calls refresh stats. false while connecting sends onconnecting once;
        /// false otherwise sends ondisconnected(), or ondisconnected(1) when p is false.
        /// </summary>
        public void UpdateViewStatus(bool connected, bool p = true)
        {
            if (!connected)
            {
                if (!this.connecting)
                {
                    if (p)
                    {
                        this.webView.ExecuteScriptAsync($"window.$vpn.ondisconnected()");
                        this.laststat = VPNViewStatus.Disconnected;
                    }
                    else
                    {
                        this.webView.ExecuteScriptAsync($"window.$vpn.ondisconnected(1)");
                        this.laststat = VPNViewStatus.Disconnected;
                    }
                }
                else
                {
                    if (this.laststat != VPNViewStatus.Connecting)
                    {
                        this.webView.ExecuteScriptAsync($"window.$vpn.onconnecting()");
                        this.laststat = VPNViewStatus.Connecting;
                    }
                }
            }
            else
            {
                this.webView.ExecuteScriptAsync($"window.$vpn.onconnected()");
                this.webView.ExecuteScriptAsync($"window.$vpn.stats({this.app.VPNMgr.Stat.Sent},{this.app.VPNMgr.Stat.Recv},{this.app.VPNMgr.Stat.Upload},{this.app.VPNMgr.Stat.Download})");
                this.laststat = VPNViewStatus.Connected;
            }
        }
        #endregion
    }
}
