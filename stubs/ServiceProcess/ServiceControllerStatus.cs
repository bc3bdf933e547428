// Stand-in for the framework's System.ServiceProcess, on machines without a service manager.
namespace System.ServiceProcess
{
    /// <summary>
    /// The state of a service, with the framework's values.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
