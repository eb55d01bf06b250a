using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Microsoft.VisualBasic;

namespace WelmeVio.VBUtils.SupportedApplications.BackupAssistV3
{
	/// <summary>
	/// A part of the old version's settings, read from its COM server "BASettings.clsGlobals":
	/// each property is the value named by its path ("Email.ServerName", "Jobs.0.JobName"), a list
	/// of parts has its length under "&lt;path&gt;.Count", and list values are comma-separated.
	/// A value that is not there reads as empty, false or zero.
	/// </summary>
	public abstract class V3Object
	{
		internal void Fill(object globals, string prefix)
		{
			foreach (PropertyInfo property in GetType().GetProperties())
			{
				string name = prefix + property.Name;
				Type type = property.PropertyType;
				if (typeof(V3Object).IsAssignableFrom(type))
					((V3Object)property.GetValue(this, null)).Fill(globals, name + ".");
				else if (type.IsArray && typeof(V3Object).IsAssignableFrom(type.GetElementType()))
				{
					Array parts = Array.CreateInstance(type.GetElementType(), (int)Parse(Value(globals, name + ".Count"), typeof(int)));
					for (int i = 0; i < parts.Length; i++)
					{
						V3Object part = (V3Object)Activator.CreateInstance(type.GetElementType());
						part.Fill(globals, name + "." + i + ".");
						parts.SetValue(part, i);
					}
					property.SetValue(this, parts, null);
				}
				else if (property.CanWrite)
					property.SetValue(this, Parse(Value(globals, name), type), null);
			}
		}

		private static string Value(object globals, string name)
		{
			return (string)Interaction.CallByName(globals, "GetValue", CallType.Method, name) ?? "";
		}

		private static object Parse(string value, Type type)
		{
			if (type == typeof(string))
				return value;
			if (type.IsArray)
			{
				string[] items = value.Length == 0 ? new string[0] : value.Split(',');
				// Day and eject lists always have a value for each day of the week.
				Array array = Array.CreateInstance(type.GetElementType(), type == typeof(bool[]) ? Math.Max(items.Length, 7) : items.Length);
				for (int i = 0; i < items.Length; i++)
					array.SetValue(Parse(items[i].Trim(), type.GetElementType()), i);
				return array;
			}
			if (value.Length == 0)
				return Activator.CreateInstance(type);
			if (type == typeof(bool))
				return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
			if (type.IsEnum)
				return Enum.Parse(type, value, true);
			if (type == typeof(DateTime))
				return DateTime.Parse(value, CultureInfo.InvariantCulture);
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>The old version's settings, read once when made.</summary>
	public class Settings : V3Object
	{
		public Settings()
		{
			Fill(Interaction.CreateObject("BASettings.clsGlobals", ""), "");
		}

		public GeneralSettings General { get; } = new GeneralSettings();
		public ServiceSettings Service { get; } = new ServiceSettings();
		public EmailSettings Email { get; } = new EmailSettings();
		public ChangedSettings CustomEmail { get; } = new ChangedSettings();
		public ChangedSettings CustomTapeLabels { get; } = new ChangedSettings();
		public BackupJob[] Jobs { get; set; }
	}

	public class GeneralSettings : V3Object
	{
		public bool RunAsSystem { get; set; }
		/// <summary>Net send addresses, ';'-separated.</summary>
		public string Broadcast { get; set; }
		/// <summary>Printers, separated by (char)1.</summary>
		public string Printers { get; set; }
	}

	public class ServiceSettings : V3Object
	{
		public string BackupIdentityUsername { get; set; }
		public string BackupIdentityPassword { get; set; }
		public string BackupIdentityDomain { get; set; }
		/// <summary>Letter, UNC path, user and password of each drive, separated by (char)1 or (char)2.</summary>
		public string MappedDrives { get; set; }
	}

	public enum MailServerInterfaceEnum
	{
		IP,
		SMTPOrSocketsTwoway,
		SMTPSockets,
		SocketsTwoWay
	}

	public class EmailSettings : V3Object
	{
		public bool ActivateMail { get; set; }
		public bool ServerAuthentication { get; set; }
		public string ServerName { get; set; }
		public int ServerPort { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public MailServerInterfaceEnum MailInterface { get; set; }
		public string OutgoingName { get; set; }
		public string OutgoingAddress { get; set; }
		/// <summary>The recipient names and addresses, each list ';'-separated.</summary>
		public string ReminderName { get; set; }
		public string ReminderAddress { get; set; }
		public string ReportName { get; set; }
		public string ReportAddress { get; set; }
		public string ErrorReportName { get; set; }
		public string ErrorReportAddress { get; set; }
		public string MaintenanceName { get; set; }
		public string MaintenanceAddress { get; set; }
	}

	public class ChangedSettings : V3Object
	{
		public bool HasChanged { get; set; }
	}
}
