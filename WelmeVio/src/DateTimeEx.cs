using System;

namespace WelmeVio
{
	public static class DateTimeEx
	{
		public static DateTime Now
		{
			get { return DateTime.Now; }
		}

		public static DateTime UtcNow
		{
			get { return DateTime.UtcNow; }
		}

		/// <summary>Now less <c>time</c>; any DateTime, MinValue too, gives a TimeSpan.</summary>
		public static TimeSpan SafeSubtractFromNow(DateTime time)
		{
			return Now - time;
		}
	}
}
