namespace Oblatix.ManicTime.Server.Controllers.Shared;

/// <summary>
/// The error side of a ScreenshotHelperImageStreamResult.
/// </summary>
public record ScreenshotHelperErrorResult;
