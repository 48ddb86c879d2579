/*
 * Raises a data-less change event; listeners re-read the whole notification list.
 */
using System;
using System.Collections.Generic;

namespace NotificationViewer.Services
{
	public interface INotificationProvider
	{
		event EventHandler NotificationsChanged;

		List<NotificationData> GetAllNotifications();
	}
}
