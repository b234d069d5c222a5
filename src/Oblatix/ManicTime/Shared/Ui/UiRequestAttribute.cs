namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Marks a UI request type; RequestTypeCache finds it by its type name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAccess Access { get; set; }
}

public enum UiRequestAccess
{
    /// <summary>
    /// The request is authenticated before it runs.
    /// </summary>
    Authenticated,
    Anonymous
}
