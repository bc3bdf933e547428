using System;

namespace EnterpriseInstaller
{
    /// <summary>
    /// A SQL Server name, "HOST" or "HOST\INSTANCE"; a local host is written "."
    /// </summary>
    internal class ServerInfo
    {
        private string _fullName = string.Empty;
        private bool _isLocal = false;

        /// <summary>
        /// The server name as used in a connection's Data Source
        /// </summary>
        public string FullName
        {
            get { return _fullName; }
        }

        /// <summary>
        /// True when the server runs on this computer
        /// </summary>
        public bool IsLocal
        {
            get { return _isLocal; }
        }

        /// <summary>
        /// Sets the server from its full name; a local host part (".", "(local)", "localhost" or
        /// this computer's name) becomes "." so that every connection stays on this computer
        /// </summary>
        public void SetServerInfo(string fullName)
        {
            string name = (fullName ?? string.Empty).Trim();
            int idx = name.IndexOf('\\');
            string host = idx < 0 ? name : name.Substring(0, idx);
            string instance = idx < 0 ? string.Empty : name.Substring(idx);

            _isLocal = host == "." ||
                       string.Equals(host, "(local)", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

            _fullName = _isLocal ? "." + instance : name;
        }
    }
}
