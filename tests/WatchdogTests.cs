using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ShardsOnlineWatchdog.Tests
{
    // Runs the built watchdog as a user does: `dotnet ShardsOnlineWatchdog.dll` in a temp folder
    // holding a copy of its build output, its config set for the test, and the stand-in's status file.
    sealed class Watchdog : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form makes each instance's folder unique, so tests running in parallel
        /// never share files.
        /// </summary>
        private string m_Folder = Path.Combine(Path.GetTempPath(), "watchdog-" + Guid.NewGuid().ToString("N"));
        private string m_HeartbeatFile;
        private string m_StatusFile;
        private Process m_Process;
        private List<string> m_Output = new List<string>();

        public Watchdog(int tolerance, int timeOut)
        {
            string root = Path.Combine(m_Folder, "root");
            Directory.CreateDirectory(root);
            m_HeartbeatFile = Path.Combine(root, "Heartbeat.txt");
            m_StatusFile = Path.Combine(m_Folder, "TestShard.status");
            // Only the top-level files of the test's build output are copied, not its subfolders.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(m_Folder, Path.GetFileName(file)));
            }

            string configFile = Path.Combine(m_Folder, "ShardsOnlineWatchdog.dll.config");
            // Settings not listed here keep their built values; a check interval of one second
            // keeps the tests short.
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "ServerRoot", root },
                { "ServiceName", "TestShard" },
                { "CheckIntervalSecs", "1" },
                { "HeartbeatTolerance", tolerance.ToString() },
                { "TimeOut", timeOut.ToString() }
            };
            XDocument config = XDocument.Load(configFile);
            foreach (XElement setting in config.Descendants("setting"))
            {
                // Only settings already in the file are changed; a key with no matching setting
                // element is never added.
                if (values.TryGetValue((string)setting.Attribute("name"), out string value))
                {
                    setting.Element("value").Value = value;
                }
            }
            config.Save(configFile);
        }

        /// <summary>
        /// Lines are joined into one string so Assert.Contains can search all of them, and it
        /// doubles as the failure message.
        /// </summary>
        public string Output
        {
            get
            {
                // OutputDataReceived runs on a thread-pool thread, so every read and write of the
                // list takes this lock.
                lock (m_Output)
                {
                    return string.Join("\n", m_Output);
                }
            }
        }

        public void WriteHeartbeat(DateTime utc)
        {
            // Formats with the invariant culture, with month, day and 12-hour hour unpadded and an
            // AM or PM suffix; the time is written as given, not converted.
            WriteHeartbeat(utc.ToString("M'/'d'/'yyyy h':'mm':'ss tt", CultureInfo.InvariantCulture));
        }

        public void WriteHeartbeat(string line)
        {
            // replaced whole, so that the watchdog never reads it half written
            File.WriteAllText(m_HeartbeatFile + ".new", line + "\n");
            File.Move(m_HeartbeatFile + ".new", m_HeartbeatFile, true);
        }

        public void WriteStatus(string status)
        {
            File.WriteAllText(m_StatusFile, status);
        }

        public bool StatusBecomes(string status)
        {
            return Eventually(() => File.ReadAllText(m_StatusFile) == status);
        }

        public void Start()
        {
            // Standard input is redirected so Quit can send the quit key.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "ShardsOnlineWatchdog.dll")
            {
                WorkingDirectory = m_Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            m_Process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so no line is missed; a null Data
            // marks the end of the stream.
            m_Process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    lock (m_Output)
                    {
                        m_Output.Add(e.Data);
                    }
                }
            };
            m_Process.BeginOutputReadLine();
        }

        public bool Prints(string text, int times = 1)
        {
            // Counts matching lines, not occurrences, so a line holding the text twice counts
            // once.
            return Eventually(() => Count(text) >= times);
        }

        public int Count(string text)
        {
            lock (m_Output)
            {
                return m_Output.Count(line => line.Contains(text));
            }
        }

        public int Quit()
        {
            // "q" goes without a newline, and closing the stream then gives the child end of
            // input.
            m_Process.StandardInput.Write("q");
            m_Process.StandardInput.Close();
            return Exit();
        }

        public int Exit()
        {
            // After 15 seconds the whole process tree is killed; the second, untimed WaitForExit
            // also waits for redirected output to drain, so Output is complete.
            if (!m_Process.WaitForExit(15000))
            {
                m_Process.Kill(true);
            }
            m_Process.WaitForExit();
            return m_Process.ExitCode;
        }

        public void Dispose()
        {
            // Handles tests that fail before Quit or Exit, so no child outlives the test or holds
            // the folder open.
            if (m_Process != null)
            {
                if (!m_Process.HasExited)
                {
                    m_Process.Kill(true);
                }
                m_Process.Dispose();
            }
            Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// Polls every 50 ms for up to 20 seconds and returns false rather than throwing, so
        /// callers can pass Output to Assert.True.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.UtcNow >= end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    public class WatchdogTests
    {
        [Fact]
        public void StartPrintsSettingsAndNeedsTheHeartbeatFile()
        {
            // No heartbeat file exists, so the watchdog is expected to exit on its own with code 1
            // after printing its settings.
            using (Watchdog watchdog = new Watchdog(60, 60))
            {
                watchdog.Start();
                Assert.Equal(1, watchdog.Exit());
                Assert.Contains("Service Name:    TestShard", watchdog.Output);
                Assert.Contains("Check Interval:  1 seconds", watchdog.Output);
                Assert.Contains("Watchdog file not found!", watchdog.Output);
            }
            using (Watchdog watchdog = new Watchdog(60, 60))
            {
                watchdog.WriteHeartbeat(DateTime.UtcNow);
                watchdog.Start();
                Assert.True(watchdog.Prints("External file found!"), watchdog.Output);
                Assert.Equal(0, watchdog.Quit());
                Assert.DoesNotContain("Watchdog file not found!", watchdog.Output);
            }
        }

        [Fact]
        public void CheckInitializesOnAFreshHeartbeatAndReportsALineThatIsNoDate()
        {
            using (Watchdog watchdog = new Watchdog(60, 60))
            {
                watchdog.WriteHeartbeat(DateTime.UtcNow);
                watchdog.Start();
                Assert.True(watchdog.Prints("Initialized on:"), watchdog.Output);
                // With a one-second interval, three checks take at least about two seconds; a
                // tolerance of 60 keeps the fresh heartbeat from timing out.
                Assert.True(watchdog.Prints("Checking Heartbeat", 3), watchdog.Output);
                Assert.Equal(0, watchdog.Count("Heartbeat Timeout"));

                watchdog.WriteHeartbeat("no date");
                Assert.True(watchdog.Prints("Error parsing Datestring! (no date)"), watchdog.Output);
                Assert.Equal(0, watchdog.Quit());
            }
        }

        [Fact]
        public void StaleHeartbeatStartsAStoppedShardAndStopsAHungOneAfterTimeOut()
        {
            // Tolerance and timeout of two seconds against an hour-old heartbeat make the timeout
            // happen on the first checks.
            using (Watchdog watchdog = new Watchdog(2, 2))
            {
                watchdog.WriteHeartbeat(DateTime.UtcNow.AddHours(-1));
                watchdog.WriteStatus("Stopped");
                watchdog.Start();
                Assert.True(watchdog.Prints("Heartbeat Timeout"), watchdog.Output);
                Assert.True(watchdog.Prints("Trying to start Service"), watchdog.Output);
                Assert.True(watchdog.StatusBecomes("Running"), watchdog.Output);

                Assert.True(watchdog.Prints("Trying to force restart"), watchdog.Output);
                Assert.True(watchdog.StatusBecomes("Stopped"), watchdog.Output);
                Assert.Contains("We will wait", watchdog.Output);
                Assert.DoesNotContain("Friendly Start failed", watchdog.Output);
                Assert.Equal(0, watchdog.Quit());
            }
            using (Watchdog watchdog = new Watchdog(2, 2))
            {
                // hung from the start: no restart of the watchdog's own to count from
                watchdog.WriteHeartbeat(DateTime.UtcNow.AddHours(-1));
                watchdog.WriteStatus("Running");
                watchdog.Start();
                Assert.True(watchdog.Prints("Trying to force restart"), watchdog.Output);
                Assert.True(watchdog.StatusBecomes("Stopped"), watchdog.Output);
                Assert.Equal(0, watchdog.Quit());
            }
        }
    }
}
