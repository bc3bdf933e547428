// Stand-in for the framework's System.ServiceProcess, on machines without a service manager.
namespace System.ServiceProcess
{
    /// <summary>
    /// Thrown by ServiceController.WaitForStatus when the time runs out.
    /// </summary>
    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }
}
