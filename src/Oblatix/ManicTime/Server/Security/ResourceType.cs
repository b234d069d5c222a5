namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The kind of resource a ResourceKey names; ResourceKey writes it as its number.
/// </summary>
public enum ResourceType
{
    Server
}
