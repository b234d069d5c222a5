/*
 * Pairs a screenshot image stream and extension with an error.
 */
using System.IO;

namespace Oblatix.ManicTime.Server.Controllers.Shared;

public record ScreenshotHelperImageStreamResult(ScreenshotHelperErrorResult Error, Stream ImageStream, string Extension);
