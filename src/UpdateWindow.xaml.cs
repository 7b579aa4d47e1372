/*
 * Window that downloads the update file named by VersionInfo.download_link into the temp folder
 * and then offers to run it. The work runs on a background task started when the window loads, so
 * every UI change goes through Dispatcher.Invoke helpers. The progress bar is split: the download
 * fills it to 50, and completion adds 20 and then 30 to reach 100. On error the button becomes
 * RETRY, which restarts the download; on success it becomes UPDATE, which runs the file and shuts
 * the application down.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Security.Policy;
using System.Threading;

namespace drarotix.app
{
    public partial class UpdateWindow : Window
    {
        VersionInfo versionInfo;
        /// <summary>
        /// The currently attached click handler, kept so that setButton can detach it before
        /// attaching a new one.
        /// </summary>
        RoutedEventHandler buttonHandler;
        public UpdateWindow(VersionInfo info)
        {
            versionInfo = info;
            InitializeComponent();

            // A null info is tested first, so download_link is read only on a non-null object.
            if (versionInfo == null || versionInfo.download_link == string.Empty)
                Close();

            this.Loaded += (object obj, RoutedEventArgs args) =>
            {
                Task.Factory.StartNew(() => performUpdate());
            };

        }

        /// <summary>
        /// reset clears the text before appending, and each string is followed by a newline.
        /// </summary>
        private void insertText(string str, bool reset = false)
        {

            this.Dispatcher.Invoke(() =>
            {
                if (reset)
                    info.Text = "";
                info.Text += str + "\n";
            });

        }

        private void increaseProgress(int value, bool reset = false)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (reset)
                    progressBar.Value = 0;
                progressBar.Value += value;
            });
        }

        private void showButton(bool show)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (show)
                    button.Visibility = Visibility.Visible;
                else
                    button.Visibility = Visibility.Hidden;
            });
        }


        /// <summary>
        /// Resets the text, progress and button, then starts an asynchronous download to the temp
        /// path plus cor.exe. The progress and completion handlers carry on from there, and RETRY
        /// calls this method again.
        /// </summary>
        private void performUpdate()
        {
            showButton(false);
            increaseProgress(0, true);

            insertText("Prepare Download Update Package", true);

            using (var wc = new System.Net.WebClient())
            {
                {
                    wc.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");

                    string temp = System.IO.Path.GetTempPath();
                    wc.DownloadProgressChanged += Wc_DownloadProgressChanged;
                    wc.DownloadFileCompleted += Wc_DownloadFileCompleted;
                    wc.DownloadFileAsync(new System.Uri(versionInfo.download_link), temp + "cor.exe");
                    insertText("Downloading Update from " + versionInfo.download_link, false);

                    // Spins until the download ends so that the using block does not dispose the
                    // client during the transfer.
                    while (wc.IsBusy)
                    {
                    }

                }
            }
        }

        /// <summary>
        /// Detaching the previous handler first keeps repeated calls from stacking several handlers
        /// on the button.
        /// </summary>
        private void setButton(bool retry)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (buttonHandler != null)
                    button.Click -= buttonHandler;

                if (retry)
                {
                    button.Content = "RETRY";
                    buttonHandler = (object obj, RoutedEventArgs args) =>
                    {
                        Task.Factory.StartNew(() => performUpdate());
                    };
                    button.Click += buttonHandler;
                    button.Visibility = Visibility.Visible;
                }
                else
                {
                    button.Content = "UPDATE";
                    buttonHandler = (object obj, RoutedEventArgs args) =>
                    {
                        try
                        {
                            // Runs the file from the same temp path that performUpdate wrote to.
                            // Shutdown is reached only if Execute did not throw.
                            SoftEtherApi.Service.Execute(System.IO.Path.GetTempPath() + "cor.exe", "", true);
                            Application.Current.Shutdown();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "START UPDATE ERROR");
                        }


                    };
                    button.Click += buttonHandler;
                    button.Visibility = Visibility.Visible;
                }
            });
        }

        private void Wc_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // A non-null e.Error means the download failed; the user sees the message and the
            // RETRY button.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "DOWNLOAD ERROR");
                setButton(true);
            }
            else
            {
                // These steps only add text and progress, with a one-second pause in between.
                insertText("Update file download completed.", false);
                insertText("Extracting Package.", false);
                increaseProgress(20, false);
                Thread.Sleep(1000);
                insertText("Validating Package.", false);
                increaseProgress(30, false);
                setButton(false);
            }

        }

        private void Wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Halved so that the download covers 0 to 50; for example, 60 percent downloaded
                // shows as 30.
                progressBar.Value = e.ProgressPercentage / 2;
            });
        }
    }
}
