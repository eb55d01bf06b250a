/*
 * Reads backup information from the components XML file of a backup directory. The BACKUP_METADATA
 * node whose metadata attribute begins with <AsrSif> is parsed as its own document, and the System
 * node gives the machine name. Each FixedVolumes child is kept only if a file named after its
 * volume GUID with .vhd is found in the directory. Missing AsrSif or System nodes throw; no
 * document or no kept volume gives Nothing.
 */
using System;
using System.Xml;
using WelmeVio.Functional;
using WelmeVio.Traverser;
using WelmeVio.IO;
using WelmeVio.Globalization;

namespace MountToolLib.Providers.VHD
{
    /// <summary>
    /// Backup information read from the AsrSif metadata held in the
    /// components XML file of a VHD backup set.
    /// </summary>
    public class VHDBackupInformation_XMLComponent : VHDBackupInformation
    {
        [LocalizedSetting()] static string lsExAsrSifNotFound;
        [LocalizedSetting()] static string lsExAsrSifSystemNodeNotFound;

        /// <summary>
        /// Assigns the default messages, then hands the type to LocalizedSettings.Load for its
        /// marked fields.
        /// </summary>
        static VHDBackupInformation_XMLComponent()
        {
            lsExAsrSifNotFound = "Failed to find AsrSif metadata for component";
            lsExAsrSifSystemNodeNotFound = "Failed to find System node in AsrSif metadata";

            LocalizedSettings.Load(typeof(VHDBackupInformation_XMLComponent));
        }

        protected VHDBackupInformation_XMLComponent()
        {
        }

        public static Maybe<VHDBackupInformation_XMLComponent> Find(string ComputerName, string DevicePath)
        {
            string VHDBackupDir = VHDBackupHelper.GetVHDBackupDirectory(ComputerName, DevicePath);
            XmlDocument comp_doc = GetVHDComponentsXMLDocument(VHDBackupDir);
            return parseConfigXML(comp_doc, VHDBackupDir);
        }

        private static XmlDocument GetVHDComponentsXMLDocument(string DrivePath)
        {
            string backup_metadataFile = VHDBackupHelper.SearchFilePath(DrivePath, "*_Components*.xml");
            return VHDBackupHelper.GetXMLDocument(backup_metadataFile);
        }

        private static Maybe<VHDBackupInformation_XMLComponent> parseConfigXML(XmlDocument doc, string DataPath)
        {
            if (doc == null) return Maybe<VHDBackupInformation_XMLComponent>.Nothing;
            VHDBackupInformation_XMLComponent info = new VHDBackupInformation_XMLComponent();

            XmlNodeList nodes = doc.SelectNodes("//BACKUP_METADATA");

            XmlNode metaNode = null;

            // When several nodes match, the last one wins.
            foreach (XmlNode node in nodes)
            {
                if (node.Attributes.GetNamedItem("metadata").Value.ToString().StartsWith("<AsrSif>", StringComparison.Ordinal))
                    metaNode = node;
            }

            if (metaNode == null)
                throw new ApplicationException(lsExAsrSifNotFound);

            XmlDocument metadataDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the
            // embedded text.
            metadataDoc.XmlResolver = null;

            string innerText = metaNode.Attributes.GetNamedItem("metadata").Value.ToString();
            metadataDoc.LoadXml(innerText);

            XmlNode systemNode = metadataDoc.SelectSingleNode("//System");

            if (systemNode == null || systemNode.OuterXml.ToString() == "")
                throw new ApplicationException(lsExAsrSifSystemNodeNotFound);

            info.MachineName = systemNode.Attributes.GetNamedItem("MachineName").Value.ToString();

            XmlNode node_FixedVolumes = metadataDoc.SelectSingleNode("//FixedVolumes");

            foreach (XmlNode childNode in node_FixedVolumes.ChildNodes)
            {
                // Only the first character of the cleaned DOS path is used, as the drive letter.
                string DosPath = VHDBackupHelper.CleanLogicalPath(childNode.Attributes["DosPath"].Value);
                Guid VolumeGuid = ExtractVolumeGuid(childNode.Attributes["VolumeGuid"].Value);
                string VolumeLabel = childNode.Attributes["Label"].Value;
                string VhdFileName = GetImageFileName(VolumeGuid, DataPath);

                // Volumes with no matching image file are skipped.
                if (!string.IsNullOrEmpty(VhdFileName))
                {
                    DriveLetter DosPathLetter = new DriveLetter(DosPath[0]);
                    info.AddInfo(DosPathLetter, VolumeLabel, VolumeGuid, VhdFileName);
                }
            }
            // An AsrSif document whose volumes all lack images yields Nothing rather than an empty
            // info.
            if (!info.HasDrives)
                return Maybe<VHDBackupInformation_XMLComponent>.Nothing;
            return info;
        }

        private static Guid ExtractVolumeGuid(string VolumeText)
        {
            //example value for this text:
            //
            // \\
            // ?\Volume{882b76b1-1a8d-45c7-afd6-df3db42c2814}\
            int GuidStart = VolumeText.IndexOf('{') + 1;
            // For the value in the comment above, '{' is at index 10, so GuidStart is 11 and '}'
            // is at 47, giving a 36-character GUID.
            int GuidEnd = VolumeText.IndexOf('}');
            return new Guid(VolumeText.Substring(GuidStart, GuidEnd - GuidStart));
        }

        private static string GetImageFileName(Guid VolumeID, string DataPath)
        {
            // Format D gives 32 hex digits with hyphens and no braces, so the search name is e.g.
            // 882b76b1-1a8d-45c7-afd6-df3db42c2814.vhd.
            return VHDBackupHelper.SearchFilePath(DataPath, VolumeID.ToString("D") + ".vhd");
        }

        protected void AddInfo(DriveLetter Drive, string volumeName, Guid VolumeID, string LogicalPath)
        {
            Add(new DriveVolumeInfo(Drive, volumeName, VolumeID, LogicalPath));
        }
    }
}
