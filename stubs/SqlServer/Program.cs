// Stand-in for SQL Server, used on machines without one: speaks TDS to the program's own SqlClient
// and hands the SQL on to SQLite. This file: the command line, the listeners and the SQL Browser.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace EnterpriseInstaller.Stubs.SqlServer
{
    /// <summary>
    /// <c>SqlServer.exe &lt;instance&gt;</c> serves TDS on 127.0.0.1:1433 and the SQL Browser on 127.0.0.1:1434;
    /// <c>SqlServer.exe --register &lt;instance&gt;</c> registers it as the service <c>MSSQL$&lt;instance&gt;</c> and starts it.
    /// </summary>
    internal static class Program
    {
        /// <summary>The product version this server reports: SQL Server 2019, or the one that env SQLSTUB_VERSION names.</summary>
        public static readonly string Version = Environment.GetEnvironmentVariable("SQLSTUB_VERSION") ?? "15.0.2000.5";

        /// <summary>Runs the command line (see the class).</summary>
        private static int Main(string[] args)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe [--register] <instance>");
                return 2;
            }
            if (args.Length == 2 && args[0] == "--register")
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\MSSQL$" + args[1]))
                    key.SetValue("ImagePath", "\"/usr/bin/mono\" \"" + exe + "\" " + args[1]);
                var service = new ServiceController("MSSQL$" + args[1]);
                if (service.Status != ServiceControllerStatus.Running)
                    service.Start();
                // Waits until the instance answers, so that the program finds it at once.
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        using (new TcpClient("127.0.0.1", 1433))
                            return 0;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }
                return 1;
            }
            Catalog.Open(Environment.GetEnvironmentVariable("SQLSTUB_MASTER") ?? Path.Combine(Path.GetDirectoryName(exe), "master.db"));
            new Thread(() => Browser(args[0])) { IsBackground = true }.Start();
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("SQL Server stand-in, instance " + args[0] + ", on 127.0.0.1:1433");
            while (true)
                new Thread(new Session(listener.AcceptTcpClient()).Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers the SQL Browser's requests (SSRP): CLNT_UCAST_INST (0x04) naming this instance, and
        /// CLNT_BCAST_EX/CLNT_UCAST_EX (0x02/0x03), so that <c>.\instance</c> resolves to port 1433.
        /// </summary>
        private static void Browser(string instance)
        {
            string text = "ServerName;" + Environment.MachineName + ";InstanceName;" + instance +
                          ";IsClustered;No;Version;" + Version + ";tcp;1433;;";
            byte[] answer = new byte[text.Length + 3];
            answer[0] = 0x05;
            BitConverter.GetBytes((ushort)text.Length).CopyTo(answer, 1);
            Encoding.ASCII.GetBytes(text).CopyTo(answer, 3);
            try
            {
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434)))
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        string q = Encoding.ASCII.GetString(udp.Receive(ref from)).TrimEnd('\0');
                        if (q == "\u0002" || q == "\u0003" || q.Equals("\u0004" + instance, StringComparison.OrdinalIgnoreCase))
                            udp.Send(answer, answer.Length, from);
                    }
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine("SQL Browser on 127.0.0.1:1434: " + e.Message);
            }
        }
    }
}
