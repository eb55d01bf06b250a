/*
 * Drives the upgrade singleton in a fixed order: MakeActivities builds the activity tree and
 * returns its root, and DoActivities then runs it. After the run, the root is printed depth first,
 * with each level indented two more spaces. The four notice lists follow, each under its title.
 */
using System;
using System.Collections.Specialized;
using UpgraderV3;
using WelmeVio.Activities;

namespace UpgraderV3Example
{
	/// <summary>Migrates the old version's settings and jobs, then prints each step and the notices.</summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			UpgradeLogic upgrade = UpgradeLogic.Instance;
			ActivityCollection root = upgrade.MakeActivities();
			upgrade.DoActivities();

			Print(root, "");
			Print("Benefits", upgrade.BenefitList);
			Print("Important notices", upgrade.ImportantNotices);
			Print("Manual migration required", upgrade.ManualMigrationRequired);
			Print("No longer supported", upgrade.NoLongerSupported);
		}

		private static void Print(Activity activity, string indent)
		{
			Console.WriteLine("{0}[{1}] {2}: {3}", indent, activity.Status, activity.Key, activity.Text);
			// Only an ActivityCollection has children, so any other activity ends the recursion.
			ActivityCollection collection = activity as ActivityCollection;
			if (collection != null)
			{
				foreach (Activity child in collection.Activities)
					Print(child, indent + "  ");
			}
		}

		private static void Print(string title, StringCollection notices)
		{
			Console.WriteLine("== {0}", title);
			foreach (string notice in notices)
				Console.WriteLine(" - {0}", notice);
		}
	}
}
