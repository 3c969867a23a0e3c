/*
 * Notifications relations constants, numbered 0 to 3 in declaration order.
 */
namespace RestNet.Core;

public enum NotificationsRelations
{
	Creator,
	Updater,
	Target_User,
	Target_Account,
}
