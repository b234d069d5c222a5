/*
 * Holds the location reported for a screenshot; it may be null.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotLocationResponse
    {
        public string? Location { get; set; }
    }
}
