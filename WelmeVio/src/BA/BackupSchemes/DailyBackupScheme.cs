using System;
using System.Collections.Generic;

namespace WelmeVio.BA.BackupSchemes
{
	/// <summary>The time of day and the days of the week (index 0 is Sunday) a scheme backs up.</summary>
	[Serializable]
	public class SchOptDailySchedule
	{
		private TimeSpan backupTime = new TimeSpan(18, 0, 0);
		private bool[] backupDays = new bool[] { false, true, true, true, true, true, false };

		public TimeSpan BackupTime
		{
			get { return backupTime; }
			set { backupTime = value; }
		}

		public bool[] BackupDays
		{
			get { return backupDays; }
			set { backupDays = value; }
		}
	}

	/// <summary>One backup of a scheme's week: the day and the time of day.</summary>
	[Serializable]
	public class ScheduledRun
	{
		private DayOfWeek day;
		private TimeSpan time;

		public ScheduledRun(DayOfWeek day, TimeSpan time)
		{
			this.day = day;
			this.time = time;
		}

		public DayOfWeek Day
		{
			get { return day; }
		}

		public TimeSpan Time
		{
			get { return time; }
		}
	}

	/// <summary>A scheme that backs up on chosen days of each week at one time of day.</summary>
	[Serializable]
	public class DailyBackupScheme : BackupScheme
	{
		private SchOptDailySchedule schedule = new SchOptDailySchedule();
		private List<ScheduledRun> scheduledRuns = new List<ScheduledRun>();

		public SchOptDailySchedule Schedule
		{
			get { return schedule; }
		}

		public List<ScheduledRun> ScheduledRuns
		{
			get { return scheduledRuns; }
		}

		/// <summary>Builds the week's runs from the schedule's days and time, leaving the schedule as it is.</summary>
		public void CreateDefaultSchedule()
		{
			scheduledRuns.Clear();
			for (int day = 0; day < 7; day++)
			{
				if (schedule.BackupDays[day])
					scheduledRuns.Add(new ScheduledRun((DayOfWeek)day, schedule.BackupTime));
			}
		}
	}

	[Serializable]
	public class GenericBasic : DailyBackupScheme
	{
	}

	[Serializable]
	public class GenericIntermediate : DailyBackupScheme
	{
	}

	[Serializable]
	public class GenericProfessional : DailyBackupScheme
	{
	}

	[Serializable]
	public class GenericGFS : DailyBackupScheme
	{
	}

	/// <summary>How a weekly rotation runs: over how many weeks, from which date, on which day.</summary>
	[Serializable]
	public class WeeklyParameters
	{
		private int numWeeks = 1;
		private DateTime startDateTime = DateTime.Today;
		private DayOfWeek weeklyDay = DayOfWeek.Friday;

		public int NumWeeks
		{
			get { return numWeeks; }
			set { numWeeks = value; }
		}

		public DateTime StartDateTime
		{
			get { return startDateTime; }
			set { startDateTime = value; }
		}

		public DayOfWeek WeeklyDay
		{
			get { return weeklyDay; }
			set { weeklyDay = value; }
		}
	}

	[Serializable]
	public class GenericDailyNWeekly : DailyBackupScheme
	{
		private WeeklyParameters weeklyParameters = new WeeklyParameters();

		public WeeklyParameters WeeklyParameters
		{
			get { return weeklyParameters; }
		}
	}

	[Serializable]
	public class GenericNWeekDaily : DailyBackupScheme
	{
		private WeeklyParameters weeklyParameters = new WeeklyParameters();

		public WeeklyParameters WeeklyParameters
		{
			get { return weeklyParameters; }
		}
	}
}
