// Stand-in for the host framework's initialization notification (not the real framework).
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public enum InitializationState
    {
        NotInitialized,
        Initialized,
    }

    public class InitializationStateEventArgs(InitializationState previousState, InitializationState currentState) : EventArgs
    {
        public InitializationState PreviousState { get; } = previousState;

        public InitializationState CurrentState { get; } = currentState;
    }

    public interface IInitializationNotificationSupport
    {
        event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>Tracks whether a plugin has met its start conditions and lets callers wait for that.</summary>
    public class InitializationNotificationSupport(object owner, IDtpLog log, Func<bool>[] conditions)
    {
        private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        public bool InitializationConditionsMet() => conditions.All(c => c());

        /// <summary>Marks the plugin initialized, once, and tells the listeners.</summary>
        public void SignalInitialization()
        {
            if (_started.TrySetResult())
            {
                log.Info("Initialized");
                InitializationStateNotification?.SafeInvoke(owner, new InitializationStateEventArgs(InitializationState.NotInitialized, InitializationState.Initialized));
            }
        }

        public Task WaitForStartAsync(CancellationToken ct) => _started.Task.WaitAsync(ct);

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync()
            => ValueTask.FromResult(_started.Task.IsCompleted ? InitializationState.Initialized : InitializationState.NotInitialized);
    }
}
