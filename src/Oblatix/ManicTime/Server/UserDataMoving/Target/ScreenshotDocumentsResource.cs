/*
 * Carries the identity of one screenshot when user data is moved to a target: owning OpenID
 * Connect user, environment, capture time and sequence. Create only copies its four arguments into
 * a new instance, and both string values may be null.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotDocumentsResource
    {
        public string? OpenIdConnectUserId { get; set; }
        public string? EnvironmentId { get; set; }
        public DateTimeOffset ScreenshotTime { get; set; }
        public long Sequence { get; set; }

        public static ScreenshotDocumentsResource Create(string? openIdConnectUserId, string? environmentId, DateTimeOffset screenshotTime, long sequence)
        {
            return new ScreenshotDocumentsResource
            {
                OpenIdConnectUserId = openIdConnectUserId,
                EnvironmentId = environmentId,
                ScreenshotTime = screenshotTime,
                Sequence = sequence
            };
        }
    }
}
