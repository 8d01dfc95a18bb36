// Stand-in for the product's content download manager (Velletra.Comm.Content): hands an asset's bytes to a callback (no server download or encryption here).
using System;
using System.Threading.Tasks;
using Velletra.Base.ProcessSys;
using Velletra.Comm.AssetLocation;

namespace Velletra.Comm.Content
{
    public partial class ServerContentCacheManager
    {
        /// <summary>
        /// Opens the asset's bytes and calls onData with the stream and its length, on the calling
        /// thread; the stream is disposed when the callback's task completes.
        /// </summary>
        public async Task<T> GetAndDecryptObject<T>(string uoi, AssetSource assetSource,
            Func<string, System.IO.Stream, long, IProcessFeedback, Task<T>> onData, IProcessFeedback pf = null)
        {
            if (assetSource == null) throw new ArgumentNullException(nameof(assetSource));
            pf?.CancelToken.ThrowIfCancellationRequested();
            using var stream = assetSource.Open();
            return await onData(uoi, stream, assetSource.Length, pf);
        }
    }
}
