/*
 * Declares library-level enums: device kinds, a LibraryType whose members reuse NtmsLibraryType
 * numbers so values cast directly between the two, and the RSM service, with its service name
 * attached as a Description attribute.
 */
using System.ServiceProcess;
using System.Windows.Forms;

using WelmeVio.Compress.API;
using WelmeVio.Logging;
using WelmeVio.Exceptions;
using WelmeVio.Settings;
using WelmeVio.CortexLib;
using WelmeVio.Globalization;

using WelmeVio.RSM.API;
using WelmeVio.RSM.Exceptions;

namespace WelmeVio.RSM
{
  #region Enums


  public enum DeviceType : int
  {
    Disk = 7,
    CDRom = 2,
    Tape = 31,
    DVD = 51,
    Other = 0
  }

  public enum LibraryType : int
  {
    Online = (int)NtmsLibraryType.NTMS_LIBRARYTYPE_ONLINE,
    Standalone = (int)NtmsLibraryType.NTMS_LIBRARYTYPE_STANDALONE,
    Offline = (int)NtmsLibraryType.NTMS_LIBRARYTYPE_OFFLINE,
    Unknown = (int)NtmsLibraryType.NTMS_LIBRARYTYPE_UNKNOWN
  }


  public enum RSMServiceType : int
  {
    [Description("ntmssvc")]
    RSM = 0
  };

  #endregion

}// end namespace WelmeVio.RSM
