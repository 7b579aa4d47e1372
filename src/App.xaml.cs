/*
 * Starts the desktop client. It checks runtime dependencies, allows only one running instance,
 * prepares local data and device details, and then shows the main window and a tray icon. A
 * background task checks for updates while the VPN manager singleton is obtained and its connect
 * and disconnect callbacks are wired to refresh the main window on the UI thread. Process exit and
 * ApplicationExit both route to TotalExit, which runs once, unloads the manager, removes the tray
 * icon and terminates the process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Microsoft.Web.WebView2.Core;

namespace drarotix.app
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        /// <summary>
        /// Created once in ApplicationStartup and reused; the tray's Show item and both VPN
        /// callbacks act on this instance.
        /// </summary>
        MainWindow mainWnd = null;
        /// <summary>
        /// Static, so it is shared beyond this App instance. AddTrayIcon creates no second icon
        /// while this is set, and RemoveTray disposes it and clears it.
        /// </summary>
        private static System.Windows.Forms.NotifyIcon trayIcon;
        /// <summary>
        /// Per-user folder under local application data; EnsureAppData creates it during startup.
        /// </summary>
        private string appUserData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SDWANFast");
        UserInfo userInfo = new UserInfo();
        public DeviceInfo devInfo = new DeviceInfo();
        Icon appIcon = drarotix.app.Properties.Resources.fast_logo_icon;
        /// <summary>
        /// Loaded from a PNG file beside the executable, so the file must be present in the
        /// Resources folder of the output directory.
        /// </summary>
        ImageSource windowIcon = new BitmapImage(new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources/fast-logo.png")));

        const string appName = "SDWAN Fast";
        const string appShortName = "FAST";
        const string regKey = @"Software\WelvoLix\SDWAN-Fast\Config";
        public string RegistryKey => regKey;
        public ImageSource WindowIcon => windowIcon;
        public Icon AppIcon => appIcon;
        public string AppName => appName;
        public string AppShortName => appShortName;
        /// <summary>
        /// Set either during startup or lazily by the VPNMgr property; CleanUp only unloads the
        /// manager when this is non-null.
        /// </summary>
        VPNMgr vpnMgr = null;
        /// <summary>
        /// Guards TotalExit so its cleanup and exit run only once.
        /// </summary>
        bool exiting = false;
        public VPNMgr VPNMgr
        {
            get
            {
                // The first access creates the singleton, which also starts its polling and
                // command threads.
                if (vpnMgr == null) vpnMgr = drarotix.app.VPNMgr.Instance;
                return vpnMgr;
            }
        }

        public string AppUserData => appUserData;
        public UserInfo UserInfo => userInfo;

        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            // Check VCRedist
            if (DepChecker.NeedInstallVcRedist())
            {
                DepChecker.InstallVcRedist();
            }

            // Asking for the available runtime version throws WebView2RuntimeNotFoundException
            // when no runtime is present. In that case a message is shown, the runtime installer
            // is started and the app shuts down without showing a window.
            try
            {
                /// Get WebView2 Version String
                /// Done for check if WebView2 is able to be use.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                MessageBox.Show($"Webview2 is not installed \n {ex.Message}", "Not Support");
                DepChecker.InstallWebview2Runtime();
                Shutdown();
                return;
            }

            // The ID comes from the service, so the service is queried even before the
            // duplicate-instance check below.
            userInfo.DeviceID = GetDeviceID();

            // Another process with the same name means a copy is already running. The registered
            // show-me message is broadcast to top-level windows so that copy can react, and this
            // process exits with code 1 before creating any window or tray icon.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                Environment.Exit(1);
            }

            EnsureAppData();
            GatherDeviceInfo();

            // devInfo must be filled by GatherDeviceInfo before it is attached here.
            userInfo.DeviceInfo = devInfo;
            
            if (mainWnd == null) mainWnd = new MainWindow(this);
            // Removing any leftover static icon first stops AddTrayIcon from returning early on a
            // stale instance.
            RemoveTray();
            AddTrayIcon();
            mainWnd.Show();

            // The update check runs on the thread pool so startup is not held up. The question box
            // is shown from that worker thread, but the update window is created through
            // Dispatcher.Invoke because WPF windows belong to the UI thread. Any exception ends
            // the check silently.
            Task.Run(() =>
            {
                try
                {
                    VersionInfo vi;
                    if (ApiClient.NeedUpdate(out vi))
                    {
                        if (MessageBox.Show($"{vi.version}\n{vi.description}", "UPDATE AVAILABLE", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                new UpdateWindow(vi)
                                {
                                    Topmost = true
                                }.Show();
                            });
                        }
                    }
                }
                catch (Exception) { }
            });


            // A missing service only produces a warning; startup continues and the VPN manager is
            // still created below.
            if (SoftEtherApi.Service.Installed() == false)
            {
                MessageBox.Show($"Can not start {appName} Service, Please contact your administrator.", "Start Service Error!");
            }

            try
            {
                vpnMgr = VPNMgr.Instance;

                // The manager raises these from its polling thread about once a second while the
                // state holds, so the window update is posted to the UI dispatcher rather than
                // called directly.
                vpnMgr.OnConnected = (o, s) =>
                {
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        mainWnd.UpdateViewStatus(true, true);
                    });
                };

                vpnMgr.OnDisconnected = (o, s) =>
                {
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        mainWnd.UpdateViewStatus(false, true);
                    });
                };
            }
            catch (Exception)
            {
                // Failing to create the manager or its channels ends the application.
                MessageBox.Show($"Can not communicate {AppShortName} service. Application shutdown. ", $"{AppShortName} Start failed.");
                Shutdown();
            }

            // Environment.Exit inside TotalExit raises ProcessExit again; the exiting flag makes
            // that nested call return at once.
            AppDomain.CurrentDomain.ProcessExit += (s, ex) =>
            {
                TotalExit();
            };

            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                Exception exception = (Exception)ex.ExceptionObject;
                
                // Only TaskCanceledException is singled out, and it leads straight to a return;
                // this handler takes no other action.
                if (exception is TaskCanceledException)
                {
                    return;
                }
            };
        }

        private void GatherDeviceInfo()
        {
            // Uses the same service-provided ID as UserInfo.DeviceID. os_name holds the platform
            // enum name, for example Win32NT, and os_version holds the dotted version number.
            devInfo.device_id = GetDeviceID();
            devInfo.name = Environment.MachineName;
            devInfo.os_name = Environment.OSVersion.Platform.ToString();
            devInfo.os_version = Environment.OSVersion.Version.ToString();            
            Console.WriteLine($"{devInfo.device_id} - {devInfo.name} - {devInfo.os_name} - {devInfo.os_version}");
        }

        private void EnsureAppData()
        {
            // Creation errors are swallowed, so later code cannot assume the folder exists.
            if (!System.IO.Directory.Exists(appUserData))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(appUserData);
                }
                catch (Exception) { }
            }
        }

        private string GetDeviceID()
        {
            // Each call queries the service again; startup calls this twice.
            return SoftEtherApi.Service.GetSystemID();
        }

        void ApplicationExit(object sender, ExitEventArgs e)
        {
            TotalExit();
        }

        private void AddTrayIcon()
        {
            // Returning early when an icon exists keeps repeated calls from adding duplicate
            // icons.
            if (trayIcon != null) return;
            trayIcon = new System.Windows.Forms.NotifyIcon();
            trayIcon.Icon = appIcon;
            trayIcon.Text = appName;
            trayIcon.Visible = true;

            // The WinForms ContextMenu gives the tray icon its right-click menu, with Show listed
            // before Quit.
            System.Windows.Forms.ContextMenu cm = new System.Windows.Forms.ContextMenu();
            System.Windows.Forms.MenuItem miExit = new System.Windows.Forms.MenuItem() { Text = "Quit " + AppShortName };
            System.Windows.Forms.MenuItem miShow = new System.Windows.Forms.MenuItem() { Text = "Show " + AppShortName };

            miExit.Click += (e, o) =>
            {
                // Shutdown ends the WPF application; the process-exit handler registered at
                // startup then runs TotalExit.
                Shutdown();
            };

            miShow.Click += (e, o) =>
            {
                // Does nothing when the main window was never created.
                if (mainWnd != null) mainWnd.Show();
            };

            cm.MenuItems.Add(miShow);
            cm.MenuItems.Add(miExit);
            trayIcon.ContextMenu = cm;
        }

        private void RemoveTray()
        {
            if (trayIcon != null)
            {
                // Disposing takes the icon out of the notification area; clearing the field lets
                // AddTrayIcon create a new one.
                trayIcon.Dispose();
                trayIcon = null;
            }
        }

        private void CleanUp()
        {
            if (vpnMgr != null)
            {
                // Unload disposes the singleton, which stops its threads and closes both channels,
                // and it swallows any exception.
                VPNMgr.Unload();
            }
        }

        private void TotalExit()
        {
            if (exiting) return;
            exiting = true;
            CleanUp();
            RemoveTray();
            // Exit code 0 marks a normal exit, unlike the duplicate-instance exit code 1.
            Environment.Exit(0);
        }
    }
}
