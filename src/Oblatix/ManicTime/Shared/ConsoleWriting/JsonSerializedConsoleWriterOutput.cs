using Newtonsoft.Json;
using System;
using System.Text;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        readonly object _syncRoot = new object();

        readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            // The lock covers the buffer and the console write together, so partial entries from
            // different threads are not interleaved into one JSON line.
            lock (_syncRoot)
            {
                if (entryType != ConsoleWriterEntryType.Feedback && entryType != ConsoleWriterEntryType.Error)
                {
                    return;
                }

                // Text written with no line ending accumulates; it is emitted only when a NewLine
                // entry arrives, e.g. "Load" then "ing" gives one value "Loading".
                _continueOutputBuffer.Append(entry);
                switch (lineEnding)
                {
                    case ConsoleLineEnding.NewLine:
                        // The type comes from the entry that ends the line, even if earlier
                        // fragments had another type.
                        Console.WriteLine(JsonConvert.SerializeObject(new
                        {
                            type = entryType.ToString(),
                            value = _continueOutputBuffer.ToString(),
                        }));
                        _continueOutputBuffer.Clear();
                        break;

                    case ConsoleLineEnding.None:
                        break;

                    default:
                        // Thrown after the entry was already appended, so that text stays in the
                        // buffer for the next line.
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
