/*
 * Tests the installer custom actions by calling them directly with a null session and answering
 * their message boxes from a timer that polls the open modal forms. Each test either seeds the
 * machine's uninstall registry lists with fake entries or starts sleeping processes named after
 * the program. It then checks the action's result, the titles of the boxes shown, and the static
 * InstalledVersion. The constructor empties both uninstall lists and Dispose kills leftover
 * processes, so tests don't see each other's entries or processes.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MelroTo.Tests
{
    public class CustomActionsTests : IDisposable
    {
        private const string ProgramName = "Fenlefen Vendor Access Management System";
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string Wow6432Uninstall = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly List<Process> programs = new List<Process>();

        public CustomActionsTests()
        {
            // Passing false makes a missing key no error, so a clean machine still starts with
            // empty lists.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
            Registry.LocalMachine.DeleteSubKeyTree(Wow6432Uninstall, false);
        }

        public void Dispose()
        {
            // Only running processes are killed, because Kill throws on one that has already
            // exited.
            foreach (var program in programs.Where(p => !p.HasExited))
            {
                program.Kill();
            }
        }

        [Fact]
        public void KillApplicationOnUninstall_ClosesTheRunningProgramOnlyOnYes()
        {
            var boxes = new List<string>();
            // With no program running, the action succeeds without asking, so no box is recorded.
            Assert.Equal(ActionResult.Success, Run(CustomActions.KillApplicationOnUninstall, Answer(boxes, DialogResult.Yes)));
            Assert.Empty(boxes);

            StartProgram();
            StartProgram();
            // The action shows one box per call, not one per process, so two calls over two
            // processes record two titles.
            Assert.Equal(ActionResult.Failure, Run(CustomActions.KillApplicationOnUninstall, Answer(boxes, DialogResult.No)));
            Assert.DoesNotContain(programs, p => p.HasExited);
            Assert.Equal(ActionResult.Success, Run(CustomActions.KillApplicationOnUninstall, Answer(boxes, DialogResult.Yes)));
            // Each process gets up to five seconds to exit, because termination happens
            // asynchronously.
            Assert.All(programs, p => Assert.True(p.WaitForExit(5000)));
            Assert.Equal(new[] { "Uninstall", "Uninstall" }, boxes);
        }

        [Fact]
        public void KillApplicationOnUninstall_WhenKillFails_ShowsAnErrorLogsItAndFails()
        {
            var program = StartProgram();
            var boxes = new List<string>();
            // The handler kills the program while the first confirmation box is open. The action's
            // own kill then fails, and the second recorded box is its error message.
            var result = Run(CustomActions.KillApplicationOnUninstall, box =>
            {
                boxes.Add(box.Text);
                if (boxes.Count == 1)
                {
                    program.Kill();
                    program.WaitForExit();
                }
                return DialogResult.Yes;
            });

            Assert.Equal(ActionResult.Failure, result);
            Assert.Equal(2, boxes.Count);
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProgramName, "ErrorLog.txt");
            // Only the last line is checked, since the log may hold entries from earlier runs.
            Assert.Contains("Uninstall Error: Error occurred in closing the application. Error details: ", File.ReadAllLines(log).Last());
        }

        [Fact]
        public void CheckOldAppInstallation_AsksOnlyWhenAnotherVersionIsInstalled()
        {
            var boxes = new List<string>();
            // The seeded value shows that the action resets it to null when no other installation
            // is found.
            CustomActions.InstalledVersion = "0.9.0";
            Assert.Equal(ActionResult.Success, Run(CustomActions.CheckOldAppInstallation, Answer(boxes, DialogResult.Yes)));
            Assert.Null(CustomActions.InstalledVersion);
            Assert.Empty(boxes);

            Entry(Uninstall, "old", ProgramName, "0.9.0", "Another Publisher");
            // A matching entry prompts once per call. Yes gives Success and No gives Failure.
            Assert.Equal(ActionResult.Success, Run(CustomActions.CheckOldAppInstallation, Answer(boxes, DialogResult.Yes)));
            Assert.Equal(ActionResult.Failure, Run(CustomActions.CheckOldAppInstallation, Answer(boxes, DialogResult.No)));
            Assert.Equal(new[] { "Install", "Install" }, boxes);
            Assert.Equal("0.9.0", CustomActions.InstalledVersion);
        }

        [Fact]
        public void CheckInstalled_MatchesAnotherVersionFromAnotherPublisherInEitherList()
        {
            string thisVersion = string.Join(".", CustomActions.AssemblyVersion.Split('.').Take(3));
            // None of these four may match: a lowercase name, the current version, no publisher,
            // and a publisher equal to the first word of ProgramName.
            Entry(Uninstall, "lowercase", "vendor access management system", "0.9.0", "Another Publisher");
            Entry(Uninstall, "same", ProgramName, thisVersion, "Another Publisher");
            Entry(Uninstall, "nopublisher", ProgramName, "0.9.0", null);
            Entry(Uninstall, "fenlefen", ProgramName, "0.9.0", "Fenlefen");
            Assert.False(CustomActions.CheckInstalled("Vendor Access Management System"));

            // An entry in the 32-bit list with a suffixed name and an empty version does match.
            // The empty string, not null, is stored.
            Entry(Wow6432Uninstall, "noversion", ProgramName + " (x86)", "", "Another Publisher");
            Assert.True(CustomActions.CheckInstalled("Vendor Access Management System"));
            Assert.Equal("", CustomActions.InstalledVersion);
        }

        private Process StartProgram()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProgramName);
            if (!File.Exists(path))
            {
                // A copy of the sleep binary is given the program's name so the action finds it as
                // that program.
                File.Copy("/bin/sleep", path);
            }
            // The argument 600 keeps each process alive long enough for any test.
            var program = Process.Start(new ProcessStartInfo(path, "600") { UseShellExecute = false });
            programs.Add(program);
            return program;
        }

        private static void Entry(string list, string name, string displayName, string version, string publisher)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(list + @"\" + name))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("DisplayVersion", version);
                // A null publisher leaves the value out of the key entirely.
                if (publisher != null)
                {
                    key.SetValue("Publisher", publisher);
                }
            }
        }

        /// <summary>
        /// Every box gets the same answer, and its title is recorded in order.
        /// </summary>
        private static Func<Form, DialogResult> Answer(List<string> boxes, DialogResult answer)
        {
            return box =>
            {
                boxes.Add(box.Text);
                return answer;
            };
        }

        /// <summary>
        /// Calls the action as the installer does and answers each message box it opens; a timer
        /// started on this thread ticks inside the box's modal loop.
        /// </summary>
        private static ActionResult Run(Func<Session, ActionResult> action, Func<Form, DialogResult> answer)
        {
            // A Windows Forms timer ticks through this thread's message loop, which keeps running
            // inside a modal box.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Skipping forms that already have a result avoids answering a closing box
                    // twice. ToList snapshots the forms because answering closes them while
                    // enumerating.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.DialogResult == DialogResult.None).ToList())
                    {
                        box.DialogResult = answer(box);
                    }
                };
                timer.Start();
                return action(null);
            }
        }
    }
}
