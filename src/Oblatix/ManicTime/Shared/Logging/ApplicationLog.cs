namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log, written to the console.
/// </summary>
public static class ApplicationLog
{
    public static void WriteError(Exception ex)
    {
        Console.Error.WriteLine($"{DateTimeOffset.Now:u} ERROR {ex}");
    }

    public static void WriteInfo(string message)
    {
        Console.WriteLine($"{DateTimeOffset.Now:u} INFO {message}");
    }
}
