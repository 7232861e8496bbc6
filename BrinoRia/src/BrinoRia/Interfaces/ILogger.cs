/*
 * Declares a level-based logging contract: SetLoggingLevel takes a LogLevels value, and each
 * severity has a message overload, with Exception overloads for LogException and LogDebug. The
 * generic Log, IsEnabled and BeginScope members take a state value, and Log also takes a formatter
 * that turns state and exception into text.
 */
using System.Runtime.CompilerServices;
using BrinoRia.Enums;

namespace BrinoRia.Interfaces
{
    public interface ILogger
    {
        public void SetLoggingLevel(LogLevels newLevel);

        /// <summary>
        /// Callers pass only the message; the compiler fills memberName, linenumber and file_path
        /// with the calling member, line and source path, and any value passed explicitly replaces
        /// that.
        /// </summary>
        public void LogInformation(string Message, [CallerMemberName] String memberName = "", [CallerLineNumber] int linenumber = 0, [CallerFilePath] String file_path = "");

        public void LogWarning(string Message, [CallerMemberName] String memberName = "", [CallerLineNumber] int linenumber = 0, [CallerFilePath] String file_path = "");

        public void LogError(string Message, [CallerMemberName] String memberName = "", [CallerLineNumber] int linenumber = 0, [CallerFilePath] String file_path = "");

        public void LogException(string Message, [CallerMemberName] String memberName = "", [CallerLineNumber] int linenumber = 0, [CallerFilePath] String file_path = "");
        public void LogException(Exception ex, [CallerMemberName] String memberName = "", [CallerLineNumber] int linenumber = 0, [CallerFilePath] String file_path = "");

        public void LogDebug(string Message, [CallerMemberName] String memberName = "", [CallerLineNumber] int linenumber = 0, [CallerFilePath] String file_path = "");

        public void LogDebug(Exception ex, [CallerMemberName] String memberName = "", [CallerLineNumber] int linenumber = 0, [CallerFilePath] String file_path = "");

        void Log<TState>(LogLevels logLevel, TState state, Exception exception, Func<TState, Exception, string> formatter);

        bool IsEnabled(LogLevels logLevel);

        IDisposable BeginScope<TState>(TState state);


    }
}
