/*
 * Writes timestamped, level-tagged entries to a log file under the user's local application data
 * folder, and also prints them to the console while _debugging is set. Every public log method
 * takes the same path under a per-instance lock. It returns early if the configured LogLevel is
 * below the entry's level. Otherwise it builds the line with FormatLogEntry and LogEntryTag, lets
 * CheckLogFileStatus archive an oversized file, then appends the line. The file path is rebuilt
 * from the stored file name each time LogLocation is read. Exceptions raised inside a log call are
 * printed to the console and are not rethrown to the caller.
 */
using BrinoRia.Enums;
using BrinoRia.Interfaces;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace BrinoRia
{
    /// <summary>
    /// Each instance has its own file name, lock and archive counter, so two instances writing to
    /// the same file do not share a lock.
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// Each entry is compared with this threshold and is written only when LogLevel is not less
        /// than the entry's level, so a higher threshold lets more levels through. Both the public
        /// setter and SetLoggingLevel change it without taking the lock.
        /// </summary>
        public LogLevels LogLevel { get; set; }
        /// <summary>
        /// Rotation threshold in bytes (20 × 1024 × 1024). The file is archived only when its
        /// length is strictly greater than this. The check runs before the append, so the file can
        /// grow past the limit by one entry.
        /// </summary>
        private const long LOG_SIZE_LIMIT = 20971520; //20 MB in bytes
        private readonly object _loggerLock;
        /// <summary>
        /// Suffix for the next archive name. It cycles from 0 to 4 and starts at 0 in every new
        /// instance, so a fresh instance overwrites _prev0 first.
        /// </summary>
        private int _backupCounter;
        private const string _logDefaultFolder = "logs";
        private string _logFileName;
        /// <summary>
        /// Static and never assigned in this class, so while it stays true every entry that takes
        /// the file branch is also written to the console.
        /// </summary>
        private static bool _debugging = true;
        /// <summary>
        /// Root folder, built by plain string concatenation with a backslash. LogLocation appends
        /// the logs folder and the file name to it.
        /// </summary>
        private static string _tempPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\ExchangeConnectorUtility";

        public Logger()
        {
            // The parameterless instance writes every level that passes a Debug threshold into
            // all.log.
            LogLevel = LogLevels.Debug;
            _logFileName = "all.log";
            _loggerLock = new object();
        }

        public Logger(string fileName)
        {
            LogLevel = LogLevels.Information;
            // A null or empty name makes SetLogFileName return early, so _logFileName is left
            // unset here.
            SetLogFileName(fileName);
            _loggerLock = new object();
        }

        /// <summary>
        /// Rebuilt on every read, so a SetLogFileName call takes effect from the next entry; each
        /// log call reads it several times. Each read also tries to create the containing folder,
        /// including any subfolder carried in the file name. A failed creation is ignored, and the
        /// later append then throws and is caught by the log method.
        /// </summary>
        public string LogLocation
        {
            get
            {
                var loggingPath = Path.Combine(_tempPath, _logDefaultFolder, _logFileName);

                var subFolder = Path.GetDirectoryName(loggingPath);
                if (!Directory.Exists(subFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(subFolder);
                    }
                    catch (Exception)
                    { }
                }
                return loggingPath;
            }
        }

        /// <summary>
        /// Forces a .log extension. A name already ending in .log (case-sensitive) is kept as it
        /// is, and a null or empty name leaves the previous name in place. Examples: "sync.txt"
        /// gives "sync.log", "report" gives "report.log", and "a.b.log" stays "a.b.log".
        /// </summary>
        public void SetLogFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return;

            if (!fileName.EndsWith(".log"))
            {
                // The cut starts at the first dot, not the last, so "v1.2.txt" becomes "v1.log".
                if (fileName.Contains('.'))
                {
                    var extensionStart = fileName.IndexOf('.');
                    fileName = fileName.Remove(extensionStart);
                }

                fileName += ".log";
            }
            _logFileName = fileName;
        }

        public void SetLoggingLevel(LogLevels newLevel)
        {
            // The new threshold applies to any log call whose guard check runs after this
            // assignment.
            LogLevel = newLevel;
        }


        #region Utility Loggers 
        public void LogFatal(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            // The lock covers the guard, the rotation and the append, so concurrent calls on one
            // instance cannot interleave lines or rotate the file twice at once.
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Fatal)
                {
                    return;
                }

                try
                {
                    string logEntry = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Fatal);
                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logEntry);
                        }

                        // Rotation must run before the append, so that once the old file is
                        // archived the new line lands in a fresh file.
                        CheckLogFileStatus();
                        File.AppendAllText(LogLocation, logEntry + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(message);
                    }
                }
                catch (Exception ex)
                {
                    // A missing folder, a locked file or any other failure ends up here, is
                    // printed to the console and is not rethrown.
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Follows the same path as the other string overloads, tagged [EXCEPTION] and gated by the
        /// Exceptions level.
        /// </summary>
        public void LogException(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Exceptions)
                {
                    return;
                }

                try
                {
                    string logEntry = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Exceptions);
                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logEntry);
                        }

                        CheckLogFileStatus();
                        File.AppendAllText(LogLocation, logEntry + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logEntry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Flattens the exception into one entry: runtime type name, message and stack trace,
        /// separated by spaces. An exception that was never thrown has a null StackTrace, which
        /// interpolation renders as empty. InnerException is not read. A null ex throws inside the
        /// try, so only the console error line appears.
        /// </summary>
        public void LogException(Exception ex, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Exceptions)
                {
                    return;
                }

                try
                {
                    var message = $"{ex.GetType()} {ex.Message} {ex.StackTrace}";
                    string logEntry = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Exceptions);
                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logEntry);
                        }

                        CheckLogFileStatus();
                        File.AppendAllText(LogLocation, logEntry + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logEntry);
                    }
                }
                catch (Exception exp)
                {
                    Console.WriteLine(exp.Message + " " + exp.StackTrace);
                }
            }
        }

        /// <summary>
        /// Entry point for the lowest-priority messages; they are written only while the threshold
        /// admits Debug.
        /// </summary>
        public void LogDebug(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Debug)
                {
                    return;
                }

                try
                {
                    string logEntry = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Debug);
                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logEntry);
                        }

                        CheckLogFileStatus();
                        File.AppendAllText(LogLocation, logEntry + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logEntry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Flattens the exception the same way as LogException(Exception), but gates and tags the
        /// entry as Debug.
        /// </summary>
        public void LogDebug(Exception ex, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Debug)
                {
                    return;
                }

                try
                {
                    var message = $"{ex.GetType()} {ex.Message} {ex.StackTrace}";
                    string logEntry = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Debug);
                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logEntry);
                        }

                        CheckLogFileStatus();
                        File.AppendAllText(LogLocation, logEntry + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logEntry);
                    }
                }
                catch (Exception exp)
                {
                    Console.WriteLine(exp.Message + " " + exp.StackTrace);
                }
            }
        }

        /// <summary>
        /// Tagged [INFO] and gated by the Information level, otherwise the same path as the other
        /// string overloads.
        /// </summary>
        public void LogInformation(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Information)
                {
                    return;
                }

                try
                {
                    string logEntry = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Information);
                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logEntry);
                        }

                        CheckLogFileStatus();
                        File.AppendAllText(LogLocation, logEntry + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logEntry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Tagged [WARNING] and gated by the Warning level.
        /// </summary>
        public void LogWarning(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Warning)
                {
                    return;
                }

                try
                {
                    string logEntry = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Warning);
                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logEntry);
                        }

                        CheckLogFileStatus();
                        File.AppendAllText(LogLocation, logEntry + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logEntry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Tagged [ERROR] and gated by the Error level.
        /// </summary>
        public void LogError(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            lock (_loggerLock)
            {
                if (LogLevel < LogLevels.Error)
                {
                    return;
                }

                try
                {
                    string logEntry = FormatLogEntry(message, memberName, lineNumber, filePath, LogLevels.Error);
                    if (!string.IsNullOrEmpty(LogLocation))
                    {
                        if (_debugging)
                        {
                            Console.WriteLine(logEntry);
                        }

                        CheckLogFileStatus();
                        File.AppendAllText(LogLocation, logEntry + Environment.NewLine);
                    }
                    else
                    {
                        Console.WriteLine(logEntry);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Produces "[TAG] time member:line message", e.g. "[WARNING] 2025 Mar 5 14:07:09 Sync:88 text".
        /// The file path is accepted but is not written.
        /// </summary>
        private string FormatLogEntry(string message, string memberName = "", int lineNumber = 0, string filePath = "", LogLevels level = LogLevels.Debug)
        {
            // Construct the log entry
            string logEntry = LogEntryTag(level) + " "; // Include the log level tag
            // Local time with the year and a 24-hour clock.
            logEntry += DateTime.Now.ToString("yyyy MMM d HH:mm:ss"); // Timestamps


            // An explicit empty memberName drops the member, but a positive line is still added.
            // The line then attaches directly to the time, as in "14:07:09:42 text".
            if (!string.IsNullOrEmpty(memberName))
            {
                logEntry += " " + memberName;
            }
            if (lineNumber > 0)
            {
                logEntry += ":" + lineNumber;
            }
           
            logEntry += " ";

            logEntry += message;

            return logEntry;
        }

        private string LogEntryTag(LogLevels logLevel)
        {
            // Supplies the first token of each entry; each of the six named levels has its own
            // bracketed tag.
            switch (logLevel)
            {
                case LogLevels.Fatal:
                    return "[FATAL]";
                case LogLevels.Error:
                    return "[ERROR]";
                case LogLevels.Exceptions:
                    return "[EXCEPTION]";
                case LogLevels.Warning:
                    return "[WARNING]";
                case LogLevels.Information:
                    return "[INFO]";
                case LogLevels.Debug:
                    return "[DEBUG]";
                default:
                    return "INFO"; // Default log level if unrecognized
            }
        }


        /// <summary>
        /// Once the file exceeds LOG_SIZE_LIMIT, renames it to name_prevN.log in the same folder,
        /// so the next append starts a new file. Because N cycles from 0 to 4, this rotation keeps
        /// at most five archives per base name.
        /// </summary>
        private void CheckLogFileStatus()
        {
            if (!string.IsNullOrEmpty(LogLocation) && File.Exists(LogLocation))
            {
                long logSizeInBytes = new FileInfo(LogLocation).Length;

                if (logSizeInBytes > LOG_SIZE_LIMIT)
                {
                    var i = 0;
                    var directoryPath = Path.GetDirectoryName(LogLocation);
                    var fileNameWithoutExt = Path.GetFileNameWithoutExtension(LogLocation);
                    var archiveFileName = string.Empty;

                    // Makes up to five attempts. A failed delete or move is swallowed. The counter
                    // advances only after a successful move, so a retry reuses the same archive
                    // name. The loop stops as soon as the live file is gone.
                    do
                    {
                        try
                        {
                            // Example: with base file sync.log and _backupCounter at 4, the file
                            // moves to sync_prev4.log and the counter then wraps to 0.
                            archiveFileName = $"{directoryPath}\\{fileNameWithoutExt}_prev{_backupCounter}.log";

                            // File.Move with two arguments throws when the destination exists, so
                            // an older archive with this suffix is deleted first.
                            if (File.Exists(archiveFileName))
                            {
                                File.Delete(archiveFileName);
                            }

                            File.Move(LogLocation, archiveFileName);
                            _backupCounter = (_backupCounter + 1) % 5; // Ensures the value cycles between 0, 1, 2, 3, 4
                        }
                        catch (Exception) { }

                        if (!File.Exists(LogLocation))
                        {
                            break;
                        }

                        i++;
                    } while (i < 5);
                }
            }
        }
        #endregion

        /// <summary>
        /// Each call is routed to the matching level method with exception.Message, or, without an
        /// exception, the formatter's text for state; the entry records this method as the caller.
        /// </summary>
        public void Log<TState>(LogLevels logLevel, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // When an exception is present, the formatter is never called and state is ignored.
            string message = exception != null ? exception.Message : formatter(state, exception);
            switch (logLevel)
            {
                case LogLevels.Fatal:
                    LogFatal(message);
                    break;
                case LogLevels.Error:
                    LogError(message);
                    break;
                case LogLevels.Exceptions:
                    LogException(message);
                    break;
                case LogLevels.Warning:
                    LogWarning(message);
                    break;
                case LogLevels.Information:
                    LogInformation(message);
                    break;
                case LogLevels.Debug:
                    LogDebug(message);
                    break;
                // Any level outside the six named ones falls back to Debug, so it is dropped
                // unless the threshold admits Debug.
                default:
                    LogDebug(message);
                    break;
            }
        }

        /// <summary>
        /// Uses the same comparison as the guard at the top of each level method, so it tells
        /// whether a call at logLevel would be written. Unlike those methods, it reads LogLevel
        /// without the lock.
        /// </summary>
        public bool IsEnabled(LogLevels logLevel)
        {
            return logLevel <= LogLevel;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not supported. A null resource is allowed in a C# using statement, which
            // then skips Dispose.
            return null; 
        }
    }
}
