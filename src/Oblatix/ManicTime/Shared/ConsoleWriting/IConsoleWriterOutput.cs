namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public interface IConsoleWriterOutput
    {
        /// <summary>
        /// lineEnding says whether the entry ends its line or the next entry continues it.
        /// </summary>
        void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
    }

    public enum ConsoleWriterEntryType
    {
        Verbose,
        Feedback,
        Error
    }

    public enum ConsoleLineEnding
    {
        None,
        NewLine
    }
}
