// Stand-in for Calbevia.DotNet.Logging, the maker's logging library, which can't be had here.
// Each line (time, level, logger, message, exception) is written to standard error.
// The lowest level written comes from the environment variable CALBEVIA_LOG_LEVEL (Trace, Debug, Info, Warn, Error; Info by default).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace Calbevia.DotNet.Logging
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }

    public interface ILog
    {
        bool IsTraceEnabled { get; }
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }

        void Trace(string format, params object[] args);
        void Trace(Exception exception, string format, params object[] args);
        void Trace(Func<string> message);
        void Debug(string format, params object[] args);
        void Debug(Exception exception, string format, params object[] args);
        void Debug(Func<string> message);
        void Info(string format, params object[] args);
        void Info(Exception exception, string format, params object[] args);
        void Info(Func<string> message);
        void Warn(string format, params object[] args);
        void Warn(Exception exception, string format, params object[] args);
        void Warn(Func<string> message);
        void Error(string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
        void Error(Func<string> message);
        void WarnException(string message, Exception exception);
        void ErrorException(string message, Exception exception);
    }

    public static class LogManager
    {
        public static LogLevel MinimumLevel { get; set; } =
            Enum.TryParse(Environment.GetEnvironmentVariable("CALBEVIA_LOG_LEVEL"), true, out LogLevel level) ? level : LogLevel.Info;

        public static ILog GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        public static ILog GetLogger(string name)
        {
            return new Logger(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILog GetCurrentClassLogger()
        {
            return GetLogger(new StackFrame(1, false).GetMethod()?.DeclaringType ?? typeof(LogManager));
        }
    }

    internal class Logger : ILog
    {
        private static readonly object s_writeLock = new object();
        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        public bool IsTraceEnabled => IsEnabled(LogLevel.Trace);
        public bool IsDebugEnabled => IsEnabled(LogLevel.Debug);
        public bool IsInfoEnabled => IsEnabled(LogLevel.Info);

        private static bool IsEnabled(LogLevel level) => level >= LogManager.MinimumLevel;

        public void Trace(string format, params object[] args) => Write(LogLevel.Trace, null, format, args);
        public void Trace(Exception exception, string format, params object[] args) => Write(LogLevel.Trace, exception, format, args);
        public void Trace(Func<string> message) => Write(LogLevel.Trace, null, message);
        public void Debug(string format, params object[] args) => Write(LogLevel.Debug, null, format, args);
        public void Debug(Exception exception, string format, params object[] args) => Write(LogLevel.Debug, exception, format, args);
        public void Debug(Func<string> message) => Write(LogLevel.Debug, null, message);
        public void Info(string format, params object[] args) => Write(LogLevel.Info, null, format, args);
        public void Info(Exception exception, string format, params object[] args) => Write(LogLevel.Info, exception, format, args);
        public void Info(Func<string> message) => Write(LogLevel.Info, null, message);
        public void Warn(string format, params object[] args) => Write(LogLevel.Warn, null, format, args);
        public void Warn(Exception exception, string format, params object[] args) => Write(LogLevel.Warn, exception, format, args);
        public void Warn(Func<string> message) => Write(LogLevel.Warn, null, message);
        public void Error(string format, params object[] args) => Write(LogLevel.Error, null, format, args);
        public void Error(Exception exception, string format, params object[] args) => Write(LogLevel.Error, exception, format, args);
        public void Error(Func<string> message) => Write(LogLevel.Error, null, message);
        public void WarnException(string message, Exception exception) => Write(LogLevel.Warn, exception, () => message);
        public void ErrorException(string message, Exception exception) => Write(LogLevel.Error, exception, () => message);

        private void Write(LogLevel level, Exception exception, string format, object[] args)
        {
            Write(level, exception, () => args == null || args.Length == 0 ? format : Format(format, args));
        }

        // A log call never throws: text that doesn't format (an exception's text with braces) is written as it is.
        private static string Format(string format, object[] args)
        {
            try {
                return string.Format(format, args);
            } catch (FormatException) {
                return format;
            }
        }

        private void Write(LogLevel level, Exception exception, Func<string> message)
        {
            if (!IsEnabled(level)) {
                return;
            }

            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} {_name}: {message?.Invoke()}";
            if (exception != null) {
                line += Environment.NewLine + exception;
            }

            lock (s_writeLock) {
                Console.Error.WriteLine(line);
            }
        }
    }

    /// <summary>
    /// Runs a piece of work and logs how long it took.
    /// </summary>
    public static class PerfLog
    {
        public static async Task ExecuteAsync(string name, ILog logger, Func<Task> body)
        {
            await ExecuteAsync(name, logger, async () => {
                                                 await body().ConfigureAwait(false);
                                                 return true;
                                             }).ConfigureAwait(false);
        }

        public static async Task<T> ExecuteAsync<T>(string name, ILog logger, Func<Task<T>> body)
        {
            var watch = Stopwatch.StartNew();
            try {
                return await body().ConfigureAwait(false);
            } finally {
                logger?.Debug("{0} took {1} ms", name, watch.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>
    /// A TextWriter (such as SignalR's trace) whose lines go to a logger at Trace level, prefixed by a scope.
    /// </summary>
    public class LogTraceWriter : TextWriter
    {
        private readonly string _scope;
        private readonly ILog _logger;
        private readonly StringBuilder _line = new StringBuilder();

        public LogTraceWriter(string scope, ILog logger)
        {
            _scope = scope;
            _logger = logger;
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (_line) {
                if (value == '\n') {
                    Flush();
                } else if (value != '\r') {
                    _line.Append(value);
                }
            }
        }

        public override void Flush()
        {
            lock (_line) {
                if (_line.Length > 0) {
                    string text = _line.ToString();
                    _line.Clear();
                    _logger?.Trace(() => _scope + " " + text);
                }
            }
        }
    }
}
