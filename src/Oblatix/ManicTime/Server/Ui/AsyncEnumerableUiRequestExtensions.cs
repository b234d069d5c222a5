/*
 * Writes an async sequence to a stream as newline-delimited JSON, one compact object per line,
 * flushing after each item so a reader gets every item as soon as it is produced.
 */
using System.Text.Json;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class AsyncEnumerableUiRequestExtensions
    {
        private static readonly byte[] NewLine = "\n"u8.ToArray();

        public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
        {
            await foreach (var item in items.WithCancellation(cancellationToken))
            {
                // Serialization gets CancellationToken.None, so an item that has started is
                // written whole; cancellation is only observed while waiting for the next item and
                // on the newline and flush.
                await JsonSerializer.SerializeAsync(stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
                await stream.WriteAsync(NewLine, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
        }
    }
}
