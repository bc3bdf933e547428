// Stand-in for the framework's ServiceController on machines without a Windows service manager.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    /// <summary>
    /// A service is a key under HKLM\SYSTEM\CurrentControlSet\Services with an ImagePath; it runs
    /// while the process that Start launched (its ProcessId value) lives.
    /// </summary>
    public class ServiceController
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// InvalidOperationException when there is no such service.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenKey())
                {
                    return IsAlive(key.GetValue("ProcessId")) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                }
            }
        }

        /// <summary>
        /// Named in upper case: Mono's registry keeps key names in lower case.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                return services == null ? new ServiceController[0] : services.GetSubKeyNames()
                    .Where(n => HasImagePath(services.OpenSubKey(n)))
                    .Select(n => new ServiceController(n.ToUpperInvariant())).ToArray();
            }
        }

        /// <summary>
        /// Runs the ImagePath command in a session of its own, without standard streams.
        /// </summary>
        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.'.");
            using (RegistryKey key = OpenKey())
            {
                string args = "-c 'setsid \"$@\" </dev/null >/dev/null 2>&1 & echo $!' sh";
                foreach (Match m in Regex.Matches((string)key.GetValue("ImagePath"), "\"([^\"]*)\"|(\\S+)"))
                    args += " \"" + (m.Groups[1].Success ? m.Groups[1] : m.Groups[2]).Value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                ProcessStartInfo info = new ProcessStartInfo("/bin/sh", args);
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                using (Process sh = Process.Start(info))
                {
                    key.SetValue("ProcessId", int.Parse(sh.StandardOutput.ReadLine()), RegistryValueKind.DWord);
                    sh.WaitForExit();
                }
            }
        }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running)
                throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '.'.");
            using (RegistryKey key = OpenKey())
            {
                Process.GetProcessById((int)key.GetValue("ProcessId")).Kill();
            }
        }

        /// <summary>
        /// Polls; TimeoutException when the time runs out.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        private RegistryKey OpenKey()
        {
            if (!HasImagePath(Registry.LocalMachine.OpenSubKey(ServicesKey + ServiceName)))
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            return Registry.LocalMachine.OpenSubKey(ServicesKey + ServiceName, true);
        }

        private static bool HasImagePath(RegistryKey key)
        {
            using (key)
            {
                return key != null && key.GetValue("ImagePath") != null;
            }
        }

        /// <summary>
        /// A live process has a /proc entry and is no zombie.
        /// </summary>
        private static bool IsAlive(object pid)
        {
            try
            {
                string stat = File.ReadAllText("/proc/" + (int)pid + "/stat");
                return stat[stat.LastIndexOf(')') + 2] != 'Z';
            }
            catch
            {
                return false;
            }
        }
    }
}
