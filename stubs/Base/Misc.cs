// Stand-in for the product's graphics, serialization and RTC libraries (Velletra.Base.Graphics, .Serialization, Velletra.RtcCommon).
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Velletra.Base.Math;
using Velletra.Base.ProcessSys;

namespace Velletra.Base.Graphics
{
    // Triangle mesh: positions and, three per triangle, indices into them.
    public class Mesh
    {
        public List<Float3> Vertices = new List<Float3>();
        public List<int> Indices = new List<int>();
    }
}

namespace Velletra.Base.Graphics.Image2D
{
    public enum ImageTextureTypeEnum { Base }
}

namespace Velletra.Base.Serialization
{
    public static class ZipHelper
    {
        // Every file entry into a MemoryStream at position 0, keyed by its full path as stored.
        public static void UnZipToMemory(Stream zip, IDictionary<string, MemoryStream> files)
        {
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Read, true))
            {
                foreach (var entry in archive.Entries)
                {
                    if (entry.FullName.EndsWith("/"))
                        continue;
                    var ms = new MemoryStream();
                    using (var s = entry.Open())
                        s.CopyTo(ms);
                    ms.Position = 0;
                    files[entry.FullName] = ms;
                }
            }
        }
    }

    public static class StreamExtensions
    {
        // Reads length bytes (all when negative, fewer if the stream ends first); the result is at position 0.
        public static async Task<MemoryStream> GetStreamAsMemoryStreamAsyncOfLength(this Stream s, long length, IProcessFeedback pf = null)
        {
            var token = pf?.CancelToken ?? CancellationToken.None;
            var ms = new MemoryStream(length > 0 && length < int.MaxValue ? (int)length : 0);
            var buffer = new byte[81920];
            while (length < 0 || ms.Length < length)
            {
                int want = length < 0 ? buffer.Length : (int)System.Math.Min(buffer.Length, length - ms.Length);
                int read = await s.ReadAsync(buffer, 0, want, token);
                if (read == 0)
                    break;
                ms.Write(buffer, 0, read);
            }
            ms.Position = 0;
            return ms;
        }
    }
}

namespace Velletra.RtcCommon
{
    public interface IRtcContext { }

    public enum RtcModeEnum { None, Audio, Video, AudioVideo }

    public static class ModeEnumExtensions
    {
        public static RtcModeEnum From(bool audio, bool video)
            => audio ? (video ? RtcModeEnum.AudioVideo : RtcModeEnum.Audio) : (video ? RtcModeEnum.Video : RtcModeEnum.None);
    }
}
