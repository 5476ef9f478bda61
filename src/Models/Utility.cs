/*
 * Static helpers for the agent: stripping a login string from messages, extracting file names from
 * URLs, emptying a temp folder, an internet reachability check, self-restart, URL protocol
 * registration and a Firefox activation flow. Firefox activation is tracked by an empty lock file
 * in a redcargo folder under the roaming application data folder. ActivateFireFox creates that
 * file, IsFirefoxActivated tests for it, and ShowFirefoxActivationPage prompts only while Firefox
 * is found in the registry and the file is absent. AppDataFolder creates the folder when it is
 * missing, so callers need not.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    static class Utility
    {
        const string firefoxLockFile = "ffactivated.lock";

        #region Helper
        public static string FilterMessage(string input)
        {
            if (!String.IsNullOrEmpty(input))
            {
                string loginStr = "user_PLACEHOLDER:PLACEHOLDER";
                int loginIndex = input.IndexOf(loginStr);

                // Only the first occurrence is removed; null or empty input is returned unchanged.
                if (loginIndex >= 0)
                {
                    input = input.Remove(loginIndex, loginStr.Length);
                }
            }
            return input;
        }

        public static string GetFilename(string url)
        {
            return Path.GetFileName(url.Split('/')[url.Split('/').Length - 1].Split('?')[0]);
        }

        public static void RemoveTempFolder(string directoryPath)
        {
            try
            {
                // Deletes everything inside the folder but keeps the folder itself; a missing
                // folder makes GetFiles throw.
                new DirectoryInfo(directoryPath).Empty();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region DownloadInfo
        public static bool CheckForInternetConnection()
        {
            try
            {
                // The stream is opened and disposed at once; any failure, including DNS or timeout
                // errors, maps to false.
                using (var client = new WebClient())
                using (client.OpenRead("http://www.google.com"))
                    return true;
            }
            catch
            {
                return false;
            }
        }

        public static void RestartApplication()
        {
            // The two pings act as a delay of about one second before the executable starts again,
            // giving this process time to exit first.
            Process.Start(new ProcessStartInfo()
            {
                Arguments = "/C ping 127.0.0.1 -n 2 && \"" + Application.ExecutablePath + "\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = "cmd.exe"
            });
            Application.Exit();
        }
        #endregion

        #region Tools
        public static void RegisterURLProtocol(string protocolName, string applicationPath, string description)
        {
            RegistryKey redCargoKey = Registry.ClassesRoot.OpenSubKey(protocolName);
            // An existing key is left untouched, even when it points to a different application
            // path.
            if (redCargoKey == null)
            {
                redCargoKey = Registry.ClassesRoot.CreateSubKey(protocolName);
                redCargoKey.SetValue(string.Empty, description);

                // An empty "URL Protocol" value is what marks the key as a URL scheme handler in
                // Windows.
                redCargoKey.SetValue("URL Protocol", string.Empty);
                RegistryKey commandKey = redCargoKey.CreateSubKey(@"shell\open\command");

                // The %1 placeholder receives the full URL that was opened.
                commandKey.SetValue(string.Empty, applicationPath + " %1");
                commandKey.Close();
            }
            redCargoKey.Close();
        }

        public static string InstallationFolder()
        {
            // This is the full path of the assembly file, including its file name.
            return Assembly.GetExecutingAssembly().Location;
        }

        #endregion

        #region FireFoxActivation
        public static bool IsFirefoxInstalled()
        {
            bool isFound = false;
            List<string> keyNames = new List<string>();
            keyNames.Add(@"SOFTWARE\Mozilla\Mozilla Firefox");
            keyNames.Add(@"SOFTWARE\Clients\StartMenuInternet\FIREFOX.EXE");
            keyNames.Add(@"SOFTWARE\Wow6432Node\Mozilla\Mozilla Firefox");
            keyNames.Add(@"SOFTWARE\Wow6432Node\Clients\StartMenuInternet\FIREFOX.EXE");

            RegistryKey key = null;
            // The return inside the lambda only ends that one iteration, so all four keys are
            // checked; the result is true when any of them exists.
            keyNames.ForEach((keyName) =>
            {
                key = Registry.LocalMachine.OpenSubKey(keyName);
                if (key != null)
                {
                    key.Close();
                    isFound = true;
                    return;
                }
            });
            return isFound;
        }

        public static void ActivateFireFox()
        {
            if (IsFirefoxInstalled())
            {
                string lockFile = Path.Combine(AppDataFolder(), firefoxLockFile);
                if (!File.Exists(lockFile))
                {
                    // Dispose releases the handle at once; only the file's existence matters.
                    File.Create(lockFile).Dispose();
                }
            }
        }

        public static bool IsFirefoxActivated()
        {
            return File.Exists(Path.Combine(AppDataFolder(), firefoxLockFile));
        }

        public static void ShowFirefoxActivationPage()
        {
            if (IsFirefoxInstalled() && !IsFirefoxActivated())
            {
                var result = MessageBox.Show("Please follow the instruction to activate Red Cargo Agent for firefox", "Red Cargo Agent Activation", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // With only an OK button this is the normal result. The guide then opens in
                // Firefox itself.
                if (result == DialogResult.OK)
                {
                    string url = "http://activation-guide.example/Home/AgentActivationGuide";
                    Process.Start("firefox.exe", url);
                }
            }
        }

        #endregion

        #region Private Functions
        static void Empty(this DirectoryInfo directory)
        {
            // Files are deleted first, then each subdirectory recursively.
            foreach (FileInfo file in directory.GetFiles())
                file.Delete();

            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
                subDirectory.Delete(true);
        }
        static string AppDataFolder()
        {
            string directoryName = "redcargo";
            string folderForApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), directoryName);
            if (!Directory.Exists(folderForApp))
            {
                Directory.CreateDirectory(folderForApp);
            }
            return folderForApp;
        }
        #endregion
    }
}
