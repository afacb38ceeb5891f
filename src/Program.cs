using System;
using System.IO;
using System.Threading;
using System.ServiceProcess;
using System.Globalization;
using System.Timers;

namespace ShardsOnlineWatchdog
{
    class Program
    {

        static DateTime m_LastCheck = DateTime.MinValue;
        /// <summary>
        /// Starts at launch time, so a hung service is not force-stopped until TimeOut seconds
        /// after the watchdog starts.
        /// </summary>
        static DateTime m_LastRestart = DateTime.UtcNow;

        static int m_Timeout = Properties.Settings.Default.TimeOut;

        static string m_fileName = Path.Combine(Properties.Settings.Default.ServerRoot, Properties.Settings.Default.HeartbeatFile);
        static string m_ServiceName = Properties.Settings.Default.ServiceName;

        public static void RestartShard()
        {
            // try to open sources service and get its status

            ServiceController myService = new ServiceController(m_ServiceName);

            // A new controller on each call, so Status is the current state rather than one read
            // earlier.
            switch (myService.Status)
            {
                case ServiceControllerStatus.Running:
                    // Whole seconds, truncated, so with the default 120 a gap of 120.9 s still
                    // waits; timing counts from the last start attempt or from watchdog launch.
                    if ((DateTime.UtcNow - m_LastRestart).Ticks / TimeSpan.TicksPerSecond > m_Timeout &&
                        m_LastRestart != DateTime.MinValue)
                    {
                        Console.WriteLine("Shard Service is in Running state, but failed to write heartbeat file in due time (" + Properties.Settings.Default.TimeOut + " seconds). Service is hanging most likely. Trying to force restart ...");
                        // Only stops the service; a later check that finds it Stopped starts it
                        // again.
                        StopShardService(myService);
                    }
                    else
                    {
                        Console.WriteLine("Shard Service is in Running state, and failed to write heartbeat file. Timeout conditions (" + Properties.Settings.Default.TimeOut + " seconds) for a forceful restart not yet met. We will wait ...");
                    }
                    break;

                case ServiceControllerStatus.Stopped:
                    Console.WriteLine("Shard Service " + myService.DisplayName + " is in Stopped state. Trying to restart ...");
                    StartShardService(myService);
                    break;

                case ServiceControllerStatus.Paused:
                    Console.WriteLine("Weird! Shard Service " + myService.DisplayName + " is in Paused state .... ");
                    break;

                case ServiceControllerStatus.StopPending:
                    Console.WriteLine("Shard Service " + myService.DisplayName + " is in Stop Pending state. Lets wait a little ... ");
                    break;

                case ServiceControllerStatus.StartPending:
                    Console.WriteLine("Shard Service " + myService.DisplayName + " is in Start Pending state. Lets wait a little ... ");
                    break;

                default:
                    Console.WriteLine("Now this is really weird!!! Shard Service " + myService.DisplayName + " is in " + myService.Status + " state. Lets wait a little ... ");
                    break;

            }
        }



        public static void StartShardService(ServiceController myservice)
        {
            // Set before Start so that even a failed or slow start restarts the timeout window.
            m_LastRestart = DateTime.UtcNow;
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                Console.WriteLine("Trying to start Service");
                myservice.Start();
                // Waits at most 10 s; a timeout throws and is only logged below.
                myservice.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ee)
            {
                Console.WriteLine("Friendly Start failed: " + ee.Message);
            }
        }
        public static void StopShardService(ServiceController myservice)
        {
            try
            {
                myservice.Stop();
            }
            catch (Exception ee)
            {
                Console.WriteLine("An error occoured while stopping the Service: " + ee.Message);
            }
        }



        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            // Result is in local time, e.g. 0 becomes the epoch converted to the local zone.
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }

        public static double DateTimeToUnixTimestamp(DateTime dateTime)
        {
            return (dateTime - new DateTime(1970, 1, 1).ToLocalTime()).TotalSeconds;
        }




        private static void CheckHeartbeat(Object source, ElapsedEventArgs e)
        {
            string strLine;
            StreamReader objReader = new StreamReader(m_fileName);
            // An empty file gives null here, which ParseExact rejects and the catch below logs.
            strLine = objReader.ReadLine();
            objReader.Close();

            try
            {
                // 8/2/2015 8:52:18 PM
                DateTime fileDateTime = DateTime.ParseExact(strLine, "M'/'d'/'yyyy h':'mm':'ss tt", CultureInfo.InvariantCulture);
 
                // The heartbeat line must hold UTC time, since it is compared against UtcNow as
                // is.
                TimeSpan ts = DateTime.UtcNow -fileDateTime;
                // The trailing \r makes each check overwrite the same console line.
                Console.Write("Checking Heartbeat: (HB " + strLine + ", Delta=" + ts.ToString(@"%d'd 'hh':'mm':'ss") + ") checked at " + DateTime.UtcNow.ToLongTimeString() + "\r");


                // The first readable heartbeat only sets the baseline; no restart happens on it,
                // however old it is.
                if (m_LastCheck == DateTime.MinValue)
                {
                    m_LastCheck = fileDateTime;
                    Console.WriteLine("Initialized on:" + fileDateTime.ToLongTimeString());
                }
                else
                {
                    if (ts.TotalSeconds >= Properties.Settings.Default.HeartbeatTolerance)
                    {
                        Console.WriteLine("Heartbeat Timeout: " + ts.TotalSeconds.ToString() + " seconds - restarting shard service ...");
                        RestartShard();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parsing Datestring! (" + strLine + ")" + ex.Message + "\n\r");
            }

        }

        static int Main(string[] args)
        {

            System.Timers.Timer TheTimer = new System.Timers.Timer();
            TheTimer.Elapsed += new ElapsedEventHandler(CheckHeartbeat);

            // The setting is in seconds and the timer takes milliseconds, so the default 5 becomes
            // 5000.
            TheTimer.Interval = Properties.Settings.Default.CheckIntervalSecs * 1000 ;

            TheTimer.Start();



            Console.WriteLine("Watchdog Running..." +
                "\nStarting Time:   " + DateTime.UtcNow.ToLocalTime() +
                "\nService Name:    " + Properties.Settings.Default.ServiceName +
                "\nShard Root Dir:  " + Properties.Settings.Default.ServerRoot +
                "\nHeartbeat file:  " + Properties.Settings.Default.HeartbeatFile +
                "\nCheck Interval:  " + Properties.Settings.Default.CheckIntervalSecs + " seconds" +
                "\nLag Tolerance:   " + Properties.Settings.Default.HeartbeatTolerance +
                "\nRestart Timeout: " + Properties.Settings.Default.TimeOut + " seconds");

            // The heartbeat file must exist at startup, otherwise the process exits with code 1,
            // timer included.
            if (File.Exists(Path.Combine(Properties.Settings.Default.ServerRoot, Properties.Settings.Default.HeartbeatFile)))
            {
                Console.WriteLine("External file found!");
            }
            else
            {
                Console.WriteLine("Watchdog file not found!");
                Environment.Exit(1);
            }

            // Keeps the main thread alive so the timer keeps firing; typing 'q' ends with code 0.
            while (Console.Read() != 'q')
            {
                Thread.Sleep(1000);
            }
            return 0;
        }
    }
}
