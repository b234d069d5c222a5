using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// A screenshot that a user's device sent, by the user's id as text.
/// </summary>
public record Screenshot(string UserId, DateTime Taken, string Image);

/// <summary>
/// The screenshots that the server holds, kept in Screenshots.json.
/// </summary>
public class ScreenshotsDiagnosticsService
{
    private readonly JsonStore<Screenshot> _screenshots;

    public ScreenshotsDiagnosticsService(IConfiguration configuration)
    {
        _screenshots = new JsonStore<Screenshot>(configuration, "Screenshots");
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        _screenshots.Update(screenshots => screenshots.RemoveAll(s => s.UserId == userId));
        return Task.CompletedTask;
    }
}
