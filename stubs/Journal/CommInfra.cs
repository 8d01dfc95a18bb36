// Stand-in for the product's communication infrastructure (Velletra.Comm.Comm, Velletra.Comm.Comm.RestApi): request errors, network and loading-status abstractions.
using System;
using Velletra.Base.Scheduler;

namespace Velletra.Comm.Comm.RestApi
{
    /// <summary>A failed request, with its HTTP-style status (404 = not found).</summary>
    public class ErrorInfo : Exception
    {
        public readonly int status;

        public ErrorInfo(int status, string message) : base(message)
        {
            this.status = status;
        }

        public override string ToString() => $"ErrorInfo {status}: {Message}";
    }
}

namespace Velletra.Comm.Comm
{
    public interface INetworkRequestImplementation { }

    /// <summary>The default network implementation (the framework's own HTTP stack).</summary>
    public class FrameworkNetworkRequestImplementation : INetworkRequestImplementation { }

    public interface ILoadingStatus { }

    /// <summary>A loading status that never has anything pending.</summary>
    public class LoadingStatusAlwaysComplete : ILoadingStatus
    {
        public LoadingStatusAlwaysComplete(IScheduler scheduler) { }
    }
}
