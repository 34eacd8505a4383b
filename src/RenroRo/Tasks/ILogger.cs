/*
 * Logger contract: it holds a destination and a set of action kinds to log, and Log takes a
 * message along with its action kind. Clone returns another ILogger.
 */
namespace RenroRo.Tasks
{
    public interface ILogger
    {
        LogDestination LogDestination { get; set; }
        LogActions LogWhatActions{ get; set; }

        void SetLogFile(string fileName);
        void SetLogging(LogDestination logDestination, LogActions whatToLog);
        void Log(string str, LogActions action);

        string LogTitle { get; set; }

        ILogger Clone();
    }

    public enum LogActions
    {
        /// <summary>
        /// The values are distinct powers of two, so they can be combined with bitwise OR into
        /// LogWhatActions.
        /// </summary>
        Startup = 0x1,
        Shutdown = 0x2,
        Exceptions = 0x4,
        AddRemove = 0x8,
        MethodCalls = 0x10
    };

    public enum LogDestination
    {
        /// <summary>
        /// NoLogging is 0, so it is the default destination.
        /// </summary>
        NoLogging = 0,
        LogToFile = 1
    };
}
