/*
 * Reads a VHD image's partition table once, at construction, and answers counts and lookups from
 * that stored array. VHDManager fills the array, and NesicWrapper.HandleError receives its error
 * code before any property is read.
 */
using System.Collections.Generic;

namespace MountToolLib.Providers.Mountable.VHDMountable.Nesic
{
    public class NesicPartitionList
    {
        string vhdPath;
        PARTITION_INFORMATION[] partList;
        public NesicPartitionList(string vhdPath)
        {
            this.vhdPath = vhdPath;
            getPartitionList();
        }
        public int TotalNumberOfPartitions
        {
            get
            {
                int number = 0;
                // A null array counts as no partitions.
                if (partList != null)
                {
                    number = partList.Length;
                }
                return number;
            }
        }
        public int NumberOfFormattedPartitions
        {
            get
            {
                int number = 0;

                for (int x = 0; x < TotalNumberOfPartitions; x++)
                {
                    // A partition counts as formatted when RecognizedPartition is above 0. The
                    // unformatted count is the remainder, e.g. 4 in total with 3 recognized gives
                    // 1.
                    if (partList[x].RecognizedPartition > 0)
                    {
                        number++;
                    }
                }

                return number;
            }
        }
        public int NumberOfUnformattedPartitions
        {
            get
            {
                return TotalNumberOfPartitions - NumberOfFormattedPartitions;
            }
        }
        public IEnumerable<PARTITION_INFORMATION> GetAllPartitions()
        {
            foreach (PARTITION_INFORMATION part in partList)
            {
                yield return part;
            }
        }
        public IEnumerable<PARTITION_INFORMATION> GetAllFormattedPartitions()
        {
            foreach (PARTITION_INFORMATION part in partList)
            {
                if (part.RecognizedPartition == 1)
                {
                    yield return part;
                }
            }
        }

        public PARTITION_INFORMATION GetPartition(int partitionNumber)
        {
            // The argument indexes the stored array directly, starting from 0.
            return partList[partitionNumber];
        }

        private void getPartitionList()
        {
            // The error code goes to HandleError with a description that names the image path.
            int error = VHDManager.GetPartitionList(vhdPath, out partList);
            NesicWrapper.HandleError(error, "Getting partition list for '" + vhdPath + "'");
        }
    }
}
