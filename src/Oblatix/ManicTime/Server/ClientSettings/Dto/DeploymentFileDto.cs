using Oblatix.ManicTime.Shared;

// ReSharper disable InconsistentNaming

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings file handed to the trackers when they are deployed.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    /// <summary>
    /// The policy for settings that a tracker changes locally, such as "forbid".
    /// </summary>
    public string? _override { get; set; }
}

public static class DeploymentFileDtoExtensions
{
    /// <summary>
    /// Throws OperationValidationException when there is no deployment content although it is
    /// required, or when its server URL is not an absolute http(s) URL. No content passes when
    /// it is not required.
    /// </summary>
    public static void AssertValid(this DeploymentFileDto? deploymentContent, bool required)
    {
        if (deploymentContent == null)
        {
            if (required)
            {
                throw new OperationValidationException("No deployment settings are stored.");
            }

            return;
        }

        var url = deploymentContent.Server?.Url;
        if (url != null && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"))
        {
            throw new OperationValidationException($"The server URL {url} is not an absolute http(s) URL.");
        }
    }
}
