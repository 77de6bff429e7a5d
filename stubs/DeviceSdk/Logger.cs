// Stand-in for the device SDK's logger: the SDK's own log lines go to LogReceived.
namespace MagTek
{
    public enum LoggerFlags
    {
        Info,
        Warning,
        Error
    }

    public delegate void LogReceivedHandler(LoggerFlags flags, string info);

    public class Logger
    {
        public static Logger Default { get; } = new Logger();

        public event LogReceivedHandler LogReceived;

        public void Log(LoggerFlags flags, string info)
        {
            LogReceived?.Invoke(flags, info);
        }
    }
}
