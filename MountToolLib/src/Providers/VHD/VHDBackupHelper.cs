using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using WelmeVio.IO;

namespace MountToolLib.Providers.VHD
{
    /// <summary>
    /// Finds its way around backups of volumes as VHDs: &lt;root&gt;\WindowsImageBackup\&lt;computer&gt;\,
    /// holding each volume as &lt;volume id&gt;.vhd and the backup's components XML.
    /// </summary>
    public static class VHDBackupHelper
    {
        private const string ImageFolder = "WindowsImageBackup";

        /// <summary>The path below its drive root, with this system's separators: "C:\VMs\g.vhd" gives "VMs\g.vhd".</summary>
        public static string GetRelativePath(string path)
        {
            string relative = new WelmeVio.Traverser.Path(path).PathWithoutVolumeRoot.LogicalPath;
            return relative.Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>A base disk (.vhd); a snapshot's differencing disk (.avhd) is not one.</summary>
        public static bool IsVhd(string path)
        {
            return path != null && path.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase);
        }

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public static bool FolderHasContents(string path)
        {
            return Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length > 0;
        }

        /// <summary>How many computers have images under the path.</summary>
        public static int NumberOfComputersImagedInPath(string path)
        {
            string images = System.IO.Path.Combine(path, ImageFolder);
            return Directory.Exists(images) ? Directory.GetDirectories(images).Length : 0;
        }

        /// <summary>The computer's image folder under a backup root, or the path itself when it is already one.</summary>
        public static string GetVHDBackupDirectory(string computer, string devicePath)
        {
            string images = System.IO.Path.Combine(devicePath, ImageFolder);
            return Directory.Exists(images) ? System.IO.Path.Combine(images, computer) : devicePath;
        }

        /// <summary>The first file below the folder that the pattern matches, or null.</summary>
        public static string SearchFilePath(string directory, string pattern)
        {
            if (!Directory.Exists(directory))
                return null;
            string[] files = Directory.GetFiles(directory, pattern, SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            return files.Length > 0 ? files[0] : null;
        }

        /// <summary>The XML file's document, or null when there is no such file.</summary>
        public static XmlDocument GetXMLDocument(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return null;
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            // Read through a stream: Mono takes a string as a URI, and "H:\..." is no URI.
            using (FileStream stream = File.OpenRead(file))
                document.Load(stream);
            return document;
        }

        /// <summary>"\\?\C:\" gives "C:\".</summary>
        public static string CleanLogicalPath(string path)
        {
            path = path.Trim();
            return path.StartsWith(@"\\?\") ? path.Substring(4) : path;
        }

        /// <summary>The VHD of each backed-up volume of the computer, by volume id.</summary>
        public static Dictionary<Guid, WelmeVio.Traverser.Path> GetHostVolumesAndVhds(string computer, string devicePath)
        {
            Dictionary<Guid, WelmeVio.Traverser.Path> vhds = new Dictionary<Guid, WelmeVio.Traverser.Path>();
            string directory = GetVHDBackupDirectory(computer, devicePath);
            if (Directory.Exists(directory))
            {
                foreach (string file in Directory.GetFiles(directory, "*.vhd", SearchOption.AllDirectories))
                {
                    Match id = Regex.Match(System.IO.Path.GetFileNameWithoutExtension(file), "^[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$");
                    if (id.Success)
                        vhds[new Guid(id.Value)] = new WelmeVio.Traverser.Path(file);
                }
            }
            return vhds;
        }

        /// <summary>The volumes of this machine that have a volume id ("...Volume{id}..."), by id.</summary>
        public static Dictionary<Guid, DriveLetter> GetLocalVolumesAndDrives()
        {
            Dictionary<Guid, DriveLetter> volumes = new Dictionary<Guid, DriveLetter>();
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                DriveLetter drive = new DriveLetter(letter);
                Match id = Regex.Match(Volume.GetVolumeNameFromMountPoint(drive.Path), @"\{([0-9a-fA-F-]{36})\}");
                if (id.Success)
                    volumes[new Guid(id.Groups[1].Value)] = drive;
            }
            return volumes;
        }

        /// <summary>The drives that hold images.</summary>
        public static IEnumerable<DriveLetter> GetRemovableDrivesWithImages()
        {
            List<DriveLetter> drives = new List<DriveLetter>();
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                DriveLetter drive = new DriveLetter(letter);
                if (NumberOfComputersImagedInPath(drive.Path) > 0)
                    drives.Add(drive);
            }
            return drives;
        }
    }
}
