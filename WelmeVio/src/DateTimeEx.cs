using System;

namespace WelmeVio
{
	public static class DateTimeEx
	{
		public static DateTime Now
		{
			get { return DateTime.Now; }
		}
	}
}
