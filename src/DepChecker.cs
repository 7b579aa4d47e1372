/*
 * Decides whether the Visual C++ runtime must be installed by reading its registry entry, and
 * installs that runtime or the WebView2 runtime by downloading an installer to the temp folder and
 * starting it with silent switches. Both installers go through DownloadAndRun, which finishes the
 * download before it hands the file to SoftEtherApi.Service.Execute with the wait flag set.
 * Architecture picks the x64 or x86 name for both the registry key and the download URL, so the
 * two always refer to the same runtime.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace drarotix.app
{
    public static class DepChecker
    {
        const string vcRuntimesKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\";

        /// <summary>
        /// true when the Visual C++ 2015-2019 runtime of this machine's architecture is not registered
        /// </summary>
        public static bool NeedInstallVcRedist()
        {
            // Registry32 selects the 32-bit view of HKLM. On 64-bit Windows that view is the
            // WOW6432Node branch, and it is read whether this process runs as 32-bit or 64-bit.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.OpenSubKey(vcRuntimesKey + Architecture))
            {
                // A DWORD value comes back as a boxed int, so only an "Installed" value of DWORD 1
                // counts as installed. A missing key, a missing value (GetValue gives null) or a
                // value stored as the string "1" all give true.
                return key == null || !Equals(key.GetValue("Installed"), 1);
            }
        }

        public static void InstallVcRedist()
        {
            // On a 64-bit OS this becomes vc_redist.x64.exe.
            DownloadAndRun($"https://aka.ms/vs/17/release/vc_redist.{Architecture}.exe", "vc_redist.exe", "/install /quiet /norestart");
        }

        public static void InstallWebview2Runtime()
        {
            DownloadAndRun("https://go.microsoft.com/fwlink/p/?LinkId=2124703", "MicrosoftEdgeWebview2Setup.exe", "/silent /install");
        }

        // RedistributablePackageVersion.VC2015to2019x64 or VC2015to2019x86
        private static string Architecture => Environment.Is64BitOperatingSystem ? "x64" : "x86";

        private static void DownloadAndRun(string url, string fileName, string args)
        {
            // The file name is fixed, so each call overwrites any earlier download with the same
            // name in the temp folder.
            string path = Path.Combine(Path.GetTempPath(), fileName);
            using (var wc = new System.Net.WebClient())
            {
                wc.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");
                wc.DownloadFile(url, path);
            }
            SoftEtherApi.Service.Execute(path, args, true);
        }
    }
}
