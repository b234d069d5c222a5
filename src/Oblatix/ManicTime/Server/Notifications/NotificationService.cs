using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.Persistence;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// A message shown to a user.
/// </summary>
public record Notification(int Id, int UserId, string Text, DateTime Created);

/// <summary>
/// The users' notifications, kept in Notifications.json.
/// </summary>
public class NotificationService
{
    private readonly JsonStore<Notification> _notifications;

    public NotificationService(IConfiguration configuration)
    {
        _notifications = new JsonStore<Notification>(configuration, "Notifications");
    }

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        _notifications.Update(notifications => notifications.RemoveAll(n => n.UserId == userId));
        return Task.CompletedTask;
    }
}
