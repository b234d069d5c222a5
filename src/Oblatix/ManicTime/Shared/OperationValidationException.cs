namespace Oblatix.ManicTime.Shared;

/// <summary>
/// An operation that was asked for cannot be done with the data as it is.
/// </summary>
public class OperationValidationException : Exception
{
    public OperationValidationException(string message)
        : base(message)
    {
    }
}
