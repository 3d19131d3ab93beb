/*
 * Copies a managed stream into a new in-memory Windows Runtime stream in 64 KiB chunks and rewinds
 * it to position 0; the caller then owns the returned stream and must dispose it.
 */
using Windows.Storage.Streams;

namespace BellaVik.App.Scanning;

internal static class StreamConversion
{
    internal static async Task<InMemoryRandomAccessStream> CopyAsync(Stream stream, CancellationToken token)
    {
        InMemoryRandomAccessStream destination = new();
        try
        {
            using (IOutputStream output = destination.GetOutputStreamAt(0))
            using (Stream managed = output.AsStreamForWrite())
            {
                await stream.CopyToAsync(managed, 64 * 1024, token).ConfigureAwait(false);
                await managed.FlushAsync(token).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();
            destination.Seek(0);
            return destination;
        }
        catch
        {
            // On any failure, cancellation included, the partly filled stream is disposed before
            // rethrowing.
            destination.Dispose();
            throw;
        }
    }
}
