// Stand-in for the host framework's logging (not the real framework): a log that writes its lines to a sink.
using System.Runtime.CompilerServices;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
    }

    /// <summary>Each call takes the parts of one line (ids, exceptions, text) and returns the log for chaining.</summary>
    public interface IDtpLog
    {
        IDtpLog Trace(params object?[] parts);

        IDtpLog Debug(params object?[] parts);

        IDtpLog Info(params object?[] parts);

        IDtpLog Warning(params object?[] parts);

        IDtpLog Error(params object?[] parts);
    }

    public class DtpLog(string logId) : IDtpLog
    {
        /// <summary>Lines at or above this level reach <see cref="Sink"/>.</summary>
        public static LogLevel MinimumLevel { get; set; } = LogLevel.Warning;

        public static Action<string> Sink { get; set; } = Console.Error.WriteLine;

        public IDtpLog Trace(params object?[] parts) => Write(LogLevel.Trace, parts);

        public IDtpLog Debug(params object?[] parts) => Write(LogLevel.Debug, parts);

        public IDtpLog Info(params object?[] parts) => Write(LogLevel.Info, parts);

        public IDtpLog Warning(params object?[] parts) => Write(LogLevel.Warning, parts);

        public IDtpLog Error(params object?[] parts) => Write(LogLevel.Error, parts);

        private IDtpLog Write(LogLevel level, object?[] parts)
        {
            if (level >= MinimumLevel)
            {
                Sink($"{DateTimeOffset.Now:HH:mm:ss.fff} {level} [{logId}] {string.Join(" ", parts)}");
            }

            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    using Torritix.TechHub.Sdk.Common.Utilities;
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    public static class ExceptionExtension
    {
        /// <summary>Creates an exception of type <typeparamref name="T"/> with the message and logs the message.</summary>
        public static T CreateExceptionAndLog<T>(string message, IDtpLog log) where T : Exception
        {
            log.Error(message);
            return (T)Activator.CreateInstance(typeof(T), message)!;
        }
    }

    public static class DebugEx
    {
        /// <summary>Writes the caller's entry now and its exit on dispose to the diagnostics trace.</summary>
        public static IDisposable TraceEntryAndExit([CallerMemberName] string member = "")
        {
            System.Diagnostics.Trace.WriteLine($"Entering {member}");
            return new Disposable(() => System.Diagnostics.Trace.WriteLine($"Leaving {member}"));
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities
{
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    /// <summary>Runs an action once when disposed; a failing action is logged.</summary>
    public sealed class Disposable(Action onDispose, IDtpLog? log = null) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                onDispose();
            }
            catch (Exception e) when (log is not null)
            {
                log.Warning($"A dispose action failed: {e}");
            }
        }
    }
}
