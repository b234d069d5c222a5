namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model;

/// <summary>
/// Whether a client account can sign in.
/// </summary>
public enum ClientValidStatus
{
    Invalid,
    Disabled,
    Valid,
}
