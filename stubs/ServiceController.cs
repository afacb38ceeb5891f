// Stand-in for the Windows service manager that System.ServiceProcess.ServiceController drives,
// which these machines lack; compiled in off Windows only. It keeps each service's state as the
// status's name in the text file <service name>.status in the working directory.
using System;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        StartPending,
        StopPending,
        Running,
        Paused
    }

    public class ServiceController
    {
        private string m_StatusFile;

        public ServiceController(string name)
        {
            DisplayName = name;
            m_StatusFile = name + ".status";
        }

        public string DisplayName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(m_StatusFile))
                {
                    throw new InvalidOperationException("Service " + DisplayName + " was not found.");
                }
                return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(m_StatusFile).Trim());
            }
        }

        public void Start()
        {
            File.WriteAllText(m_StatusFile, ServiceControllerStatus.Running.ToString());
        }

        public void Stop()
        {
            File.WriteAllText(m_StatusFile, ServiceControllerStatus.Stopped.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Service " + DisplayName + " did not reach " + desiredStatus + " in time.");
                }
                Thread.Sleep(100);
            }
        }
    }
}
