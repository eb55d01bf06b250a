/*
 * Holds file selections as plain serializable values. FileSelection pairs a picked path with its
 * include and recursive flags. SelectionCollection keeps selections in the order they were added
 * and lets callers enumerate them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using WelmeVio.BA.IO.DirectoryPicker;

namespace WelmeVio.BA.BackupSelections
{
	/// <summary>A file or folder to back up, or (not included) to leave out; a recursive folder takes all below it.</summary>
	[Serializable]
	public class FileSelection
	{
		private DPTreeView.PathInfo pathInfo;
		private bool include;
		private bool recursive;

		public FileSelection(DPTreeView.PathInfo pathInfo, bool include, bool recursive)
		{
			this.pathInfo = pathInfo;
			this.include = include;
			this.recursive = recursive;
		}

		public DPTreeView.PathInfo PathInfo
		{
			get { return pathInfo; }
		}

		public bool Include
		{
			get { return include; }
		}

		public bool Recursive
		{
			get { return recursive; }
		}
	}

	/// <summary>
	/// Selections can only be added: nothing removes them or checks for duplicates, so the same
	/// selection added twice is enumerated twice.
	/// </summary>
	[Serializable]
	public class SelectionCollection<T> : IEnumerable<T>
	{
		private List<T> selections = new List<T>();

		public void AddSelection(T selection)
		{
			selections.Add(selection);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return selections.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			// The non-generic enumerator hands off to the generic one, so both interfaces walk the
			// same list.
			return GetEnumerator();
		}
	}
}
