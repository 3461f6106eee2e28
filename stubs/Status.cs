// Stand-in for the host framework's call statuses (not the real framework): the status a plugin call answers with,
// and the exceptions that stand for one.
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public enum StatusType
    {
        Success = 1,
        NoItem,
        Error,
    }

    public interface IStatus
    {
        StatusType StatusType { get; }

        object? Value { get; }

        string Message { get; }
    }

    public record Status(StatusType StatusType, object? Value, string Message) : IStatus;

    public static class PluginExtensions
    {
        /// <summary>A success status carrying the value.</summary>
        public static IStatus GetValueStatus(object? value) => new Status(StatusType.Success, value, "");

        /// <summary>The status an exception stands for: NoItem for a <see cref="NoItemException"/>, else Error.</summary>
        public static IStatus GetStatus(this Exception exception)
            => new Status(exception is NoItemException ? StatusType.NoItem : StatusType.Error, null, exception.Message);
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class NoItemException(string message = "There is no item") : DtpException(message);
}

namespace Torritix.TechHub.Exceptions.Analytics
{
    public class AnalysisFailureException(string message) : Torritix.TechHub.Sdk.Exceptions.DtpException(message);
}
