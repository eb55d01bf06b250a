/*
 * Chooses between a master and a new string: null counts as empty, an empty side yields the other,
 * and equal values yield master. Only when both are non-empty and differ does the flag choose.
 */
namespace MountToolLib.Providers.VHD
{
    public class DataMerger
    {
        public string MergeStrings(string MasterData, string NewData, bool ReplaceOldWithNew)
        {
            if (MasterData == null) MasterData = string.Empty;
            if (NewData == null) NewData = string.Empty;

            if (MasterData == string.Empty)
            {
                if (NewData == string.Empty)
                    return string.Empty;

                return NewData;
            }

            if (NewData == string.Empty)
                return MasterData;

            if (NewData == MasterData)
                return MasterData;

            if (ReplaceOldWithNew)
                return NewData;

            return MasterData;
        }
    }
}
