/*
 * Describes a job's notifications. Each kind has recipients and a subject, and adds its own time,
 * message or errors-only flag. NotificationCollection keeps them in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace WelmeVio.BA.Notifications
{
	public static class NotificationDefault
	{
		/// <summary>
		/// These are public static fields without readonly, so any code can change them for the
		/// whole process.
		/// </summary>
		public static string DefaultReminderSubject = "Backup reminder";
		public static string DefaultReportSubject = "Backup report";
	}

	/// <summary>Who a job tells what: the recipients are keys of a global list.</summary>
	[Serializable]
	public abstract class NotificationSettings
	{
		private StringCollection recipients = new StringCollection();
		/// <summary>
		/// The subject starts empty; nothing here copies in the NotificationDefault subjects.
		/// </summary>
		private string subject = "";

		public StringCollection Recipients
		{
			get { return recipients; }
			// The setter replaces the whole collection and accepts null, which would make later
			// reads of Recipients return null.
			set { recipients = value; }
		}

		public string Subject
		{
			get { return subject; }
			set { subject = value; }
		}
	}

	[Serializable]
	public class ReminderNotificationSettings : NotificationSettings
	{
		/// <summary>
		/// This starts as TimeSpan.Zero until it is set.
		/// </summary>
		private TimeSpan time;
		private string message = "";

		public TimeSpan Time
		{
			get { return time; }
			set { time = value; }
		}

		public string Message
		{
			get { return message; }
			set { message = value; }
		}
	}

	[Serializable]
	public class ReportNotificationSettings : NotificationSettings
	{
		/// <summary>
		/// This starts false.
		/// </summary>
		private bool errorsOnly;

		public bool ErrorsOnly
		{
			get { return errorsOnly; }
			set { errorsOnly = value; }
		}
	}

	[Serializable]
	public class MaintenanceNotificationSettings : NotificationSettings
	{
		private string message = "";

		public string Message
		{
			get { return message; }
			set { message = value; }
		}
	}

	[Serializable]
	public class NotificationCollection
	{
		private List<NotificationSettings> notifications = new List<NotificationSettings>();

		public List<NotificationSettings> Notifications
		{
			get { return notifications; }
		}

		/// <summary>
		/// Appends without checking for null or duplicates, so the list keeps whatever is added, in
		/// order.
		/// </summary>
		public void AddNotification(NotificationSettings settings)
		{
			notifications.Add(settings);
		}
	}
}
