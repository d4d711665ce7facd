/*
 * Copies one stream into another in 81920-byte chunks and reports the running byte total through
 * an IProgress<long> after each write. Before copying, it checks that both streams are open and
 * usable in the direction needed.
 */
namespace SysaTia_Patcher_V3_WPF
{
    internal static class StreamExtensions
    {
        public static async Task CopyToAsync(this Stream stream, Stream destination, IProgress<long> progress)
        {
            // Validate arguments
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            if (progress == null)
                throw new ArgumentNullException(nameof(progress));

            // A stream that can neither read nor write is treated as closed, and that is reported
            // before the more specific read and write checks below.
            if (!stream.CanRead && !stream.CanWrite)
                throw new ObjectDisposedException(null, "ObjectDisposed_StreamClosed");

            if (!destination.CanRead && !destination.CanWrite)
                throw new ObjectDisposedException(nameof(destination), "ObjectDisposed_StreamClosed");

            if (!stream.CanRead)
                throw new NotSupportedException("NotSupported_UnreadableStream");

            if (!destination.CanWrite)
                throw new NotSupportedException("NotSupported_UnwritableStream");

            // Copy the stream
            var buffer = new byte[81920];
            long totalCount = 0;
            int count;
            while ((count = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, count).ConfigureAwait(false);
                totalCount += count;
                progress.Report(totalCount);
            }

            // Last report
            totalCount += count;
            // count is 0 here, so the total is unchanged and the final total is reported once
            // more; for an empty source this is the only report, with 0.
            progress.Report(totalCount);
        }
    }
}
