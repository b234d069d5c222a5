namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The server that the trackers connect to, with the password of the client account.
/// </summary>
public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Password { get; set; }
}
