using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        /// <summary>
        /// Never fails for lookup problems: if the timeline is missing or its lookup throws, the
        /// message falls back to the bare key.
        /// </summary>
        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var timelineData = await GetTimelineDataAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            return timelineData == null
                ? $"Error on timeline {timelineKey}. {ex}"
                : $"Error on timeline {timelineData.Item1}, {timelineData.Item2}, {timelineData.Item3}, {timelineData.Item4}. {ex}";
        }

        private async Task<Tuple<string, string, string, string>?> GetTimelineDataAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken)
                    .ConfigureAwait(false);
                if (timeline == null)
                {
                    return null;
                }

                // SingleOrDefault throws if more than one user matches the owner id; that lands in
                // the catch and yields the key-only message.
                ServerUser user = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId)
                    .ConfigureAwait(false)).SingleOrDefault();

                return Tuple.Create(
                    timelineKey,
                    user == null ? "" : user.DisplayName,
                    timeline.GetDeviceDisplayName(null),
                    timeline.Schema.Type.Name);
            }
            catch (Exception ex)
            {
                // Writing error to the log must not fail due to failure of some of the components
                ApplicationLog.WriteError(ex);
                return null;
            }

        }
    }
}
