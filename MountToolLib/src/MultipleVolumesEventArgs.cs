/*
 * Event data that offers several partitions of one source to a subscriber, together with the drive
 * letter they target. Partitions are keyed and ordered by partition index. SelectedPartitionNum
 * holds the chosen index.
 */
using System;
using System.Collections.Generic;


using WelmeVio.IO;

namespace MountToolLib
{
	public class MultipleVolumesEventArgs:EventArgs
	{
		DriveLetter targetDriveLetter;
		public DriveLetter TargetDriveLetter { get { return targetDriveLetter; } }

		SortedDictionary<int, IMountablePartition> partitions;
		public IMountablePartition[] Partitions { get { return new List<IMountablePartition>(partitions.Values).ToArray(); } }

		int selectedPartitionNum;
		public int SelectedPartitionNum { get { return selectedPartitionNum; } set { selectedPartitionNum = value; } }
		public IMountablePartition SelectedPartition
		{
			get
			{
				if (SelectedPartitionNum == -1) return null;
				// A number set to an index that is not in the list makes this throw
				// KeyNotFoundException.
				return partitions[SelectedPartitionNum];
			}
		}

		public bool IsUserSelected { get { return SelectedPartitionNum != -1; } }
		public bool IsUserMounted { get { return IsUserSelected && SelectedPartition.IsMounted; } }


		public MultipleVolumesEventArgs(IMountablePartition[] partitions, DriveLetter targetDriveLetter)
		{
			// -1 means nothing is chosen, which IsUserSelected relies on.
			this.selectedPartitionNum = -1;
			this.targetDriveLetter = targetDriveLetter;
			this.partitions = new SortedDictionary<int, IMountablePartition>();
			foreach(IMountablePartition p in partitions)
				this.partitions.Add(p.PartitionIndex, p);
		}
	}
}
