/*
 * Windows Installer custom actions that run interactive checks during setup: one ends running
 * copies of the application before uninstall, the other scans the machine's uninstall registry
 * entries for another version and asks whether to proceed. Each prompt is a message box, and each
 * action answers the installer with Success or Failure, where a No answer or any caught exception
 * becomes Failure. CheckOldAppInstallation clears the static InstalledVersion and then
 * CheckInstalled fills it on a match, so the two share that field and must run in that order.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using FenlefenVendorAccessManagement.Helpers;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MelroTo
{
    public class CustomActions
    {
        /// <summary>
        /// Passed as the options argument of every message box here; it is a raw value cast to
        /// MessageBoxOptions rather than one of the enum's named members.
        /// </summary>
        private const MessageBoxOptions TopMostOption = (MessageBoxOptions)0x40000;

        /// <summary>
        /// Set only by CheckInstalled when it finds a matching entry, and it keeps that value until
        /// CheckOldAppInstallation clears it.
        /// </summary>
        public static string InstalledVersion { get; set; }

        [CustomAction]
        public static ActionResult KillApplicationOnUninstall(Session session)
        {
            try
            {
                // The lookup uses the process name without an .exe extension; an empty array skips
                // the prompt and the action succeeds.
                Process[] processes = Process.GetProcessesByName("Fenlefen Vendor Access Management System");
                if (processes.Length > 0)
                {
                    var result = MessageBox.Show("Fenlefen Vendor Access Management System is running. Do you want to close the application?", "Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, TopMostOption);
                    // Answering No leaves the processes running and returns Failure to the
                    // installer.
                    if (result == DialogResult.Yes)
                    {
                        foreach (var process in processes)
                        {
                            // If any Kill throws, the catch below reports it and fails the action;
                            // processes killed in earlier iterations stay ended.
                            process.Kill();
                        }
                    }
                    else
                    {
                        return ActionResult.Failure;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error occurred in closing the application! Please close the application manually.", "Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, TopMostOption);
                GlobalHelper.ErrorLog("Error occurred in closing the application. Error details: " + ex.Message, "Uninstall Error");
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult CheckOldAppInstallation(Session session)
        {
            // Cleared first so a value from an earlier call cannot reach the prompt.
            InstalledVersion = null;
            try
            {
                if (CheckInstalled("Vendor Access Management System"))
                {
                    // CheckInstalled returns true only after setting InstalledVersion to a
                    // non-null DisplayVersion, so this branch runs when that value is an empty
                    // string, which still differs from the current version.
                    if (string.IsNullOrEmpty(InstalledVersion))
                    {
                        return MessageBox.Show("Another version of Fenlefen Vendor Access Management System is already installed. Do you want to uninstall the installed version?", "Install", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, TopMostOption) == DialogResult.Yes ? ActionResult.Success : ActionResult.Failure;
                    }
                    return MessageBox.Show("Another version of Fenlefen Vendor Access Management System, Version: " + InstalledVersion + ", is already installed. Do you want to uninstall this version?", "Install", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, TopMostOption) == DialogResult.Yes ? ActionResult.Success : ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error occurred in checking installation of older versions.", "Install", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, TopMostOption);
                GlobalHelper.ErrorLog("Error occurred in checking installation of older versions. Error details: " + ex.Message, "Install Error");
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Searches uninstall entries, first the native branch and then Wow6432Node, for one whose
        /// DisplayName contains appName, whose DisplayVersion differs from this assembly's
        /// major.minor.build, and whose Publisher is set and not exactly "Fenlefen". The first such
        /// entry sets InstalledVersion and returns true, and a branch that cannot be opened is
        /// skipped.
        /// </summary>
        public static bool CheckInstalled(string appName)
        {
            var match = Regex.Match(AssemblyVersion, @"\d+");
            string majorVersion = match.Value;
            string minorVersion = match.NextMatch().Value;
            string build = match.NextMatch().NextMatch().Value;

            var currentVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", majorVersion, minorVersion, build);

            string registryKeyString = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            var key = Registry.LocalMachine.OpenSubKey(registryKeyString);
            if (key != null)
            {
                string[] subKeyNames = key.GetSubKeyNames();

                // Select is lazy, so each subkey is opened only when the loop reaches it, and
                // later ones are never opened after an early return. A null from OpenSubKey would
                // throw at GetValue and surface through the caller's catch.
                var subKeys = subKeyNames.Select(keyName => key.OpenSubKey(keyName));

                foreach (var subKey in subKeys)
                {
                    var displayName = subKey.GetValue("DisplayName") as string;
                    var displayVersion = subKey.GetValue("DisplayVersion") as string;
                    var publisher = subKey.GetValue("Publisher") as string;
                    // The values are read before closing, so the subkey handle is released whether
                    // or not it matches.
                    subKey.Close();

                    if (displayName != null && displayName.Contains(appName) && displayVersion != null && displayVersion != currentVersion && publisher != null && publisher != "Fenlefen")
                    {
                        InstalledVersion = displayVersion;

                        key.Close();
                        return true;
                    }
                }
                key.Close();
            }
            // The same scan on the Wow6432Node branch, reached only when the first branch had no
            // match.
            registryKeyString = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            key = Registry.LocalMachine.OpenSubKey(registryKeyString);
            if (key != null)
            {
                string[] subKeyNames = key.GetSubKeyNames();

                var subKeys = subKeyNames.Select(keyName => key.OpenSubKey(keyName));

                foreach (var subKey in subKeys)
                {
                    var displayName = subKey.GetValue("DisplayName") as string;
                    var displayVersion = subKey.GetValue("DisplayVersion") as string;
                    var publisher = subKey.GetValue("Publisher") as string;
                    subKey.Close();

                    if (displayName != null && displayName.Contains(appName) && displayVersion != null && displayVersion != currentVersion && publisher != null && publisher != "Fenlefen")
                    {
                        InstalledVersion = displayVersion;

                        key.Close();
                        return true;
                    }
                }

                key.Close();
            }
            return false;
        }

        public static string AssemblyVersion
        {
            get
            {
                // Yields the dotted version string that CheckInstalled splits into digit runs.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
    }
}
