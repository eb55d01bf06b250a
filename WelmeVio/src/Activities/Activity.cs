/*
 * Models a task as a tree of steps. Each step's status moves from NotStarted through Started to an
 * end state that the caller picks. ActivityCollection is itself an Activity, so collections nest.
 * A step is looked up by key among one collection's direct children, and the Add methods create a
 * child, append it and return it for the caller to start and end.
 */
using System;
using System.Collections.Generic;

namespace WelmeVio.Activities
{
	public enum ActivityStatus
	{
		NotStarted,
		Started,
		Complete,
		Warning,
		Failed
	}

	/// <summary>One step of a long task, shown to the user with its text and status.</summary>
	public class Activity
	{
		private string key;
		private string text;
		private ActivityStatus status = ActivityStatus.NotStarted;

		public Activity(string key, string text)
		{
			this.key = key;
			this.text = text;
		}

		public string Key
		{
			get { return key; }
		}

		public string Text
		{
			get { return text; }
		}

		public ActivityStatus Status
		{
			get { return status; }
		}

		public void Start()
		{
			status = ActivityStatus.Started;
		}

		public void End(ActivityStatus status)
		{
			this.status = status;
		}
	}

	/// <summary>A step made of steps, found by their keys.</summary>
	public class ActivityCollection : Activity
	{
		private List<Activity> activities = new List<Activity>();
		private bool isRoot;

		public ActivityCollection(string key, string text, bool isRoot) : base(key, text)
		{
			this.isRoot = isRoot;
		}

		public bool IsRoot
		{
			get { return isRoot; }
		}

		public List<Activity> Activities
		{
			get { return activities; }
		}

		public Activity this[string key]
		{
			// Returns the first child whose key matches, or null when none does. Grandchildren are
			// not searched, and a later child with a duplicate key is hidden by the earlier one.
			get { return activities.Find(delegate(Activity activity) { return activity.Key == key; }); }
		}

		public Activity AddActivityAtomic(string key, string text)
		{
			Activity activity = new Activity(key, text);
			activities.Add(activity);
			return activity;
		}

		public ActivityCollection AddActivityCollection(string key, string text)
		{
			ActivityCollection collection = new ActivityCollection(key, text, false);
			activities.Add(collection);
			return collection;
		}
	}
}
