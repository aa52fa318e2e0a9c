/*
 * Plain options object whose constructor sets every default. XmlSerializer calls that constructor
 * before assigning the elements it finds, which is how LoadFromString merges stored values over
 * the defaults.
 */
using System.IO;
using System.Xml.Serialization;
using Ionic.Zlib;

namespace GBackupSolution.Core
{
    /// <summary>
    /// The add-in's settings, stored in the IDE's globals under "GBackupSolutionData" in XmlSerializer form.
    /// An element left out of the stored string keeps its default.
    /// </summary>
    public class ClsSetting
    {
        //++++++++ PROPERTIES +++++++++++++
        public bool OtherBackupLocally { get; set; }
        public bool OtherPromptDone { get; set; }

        public bool BackupIncludeRef { get; set; }
        /// <summary>
        /// Holds an Ionic.Zlib CompressionLevel as an int so it serializes as a number. The
        /// settings test stores 9.
        /// </summary>
        public int BackupCompresionLvl { get; set; }
        public string BackupPass { get; set; }
        public bool BackupIncludeUserStt { get; set; }
        public string BackupPath { get; set; }
        public string BackupName { get; set; }

        public string GmailSmtpHost { get; set; }
        public string GmailUsername { get; set; }
        public string GmailPassword { get; set; }
        public bool GmailToOther { get; set; }
        public string Gmail2OtherEmail { get; set; }
        public string GmailSubject { get; set; }

        //+++++++ CONTRUCTOR +++++++
        public ClsSetting()
        {
            OtherBackupLocally = true;
            OtherPromptDone = true;
            BackupIncludeRef = false;
            BackupCompresionLvl = (int)CompressionLevel.Default;
            BackupPass = "";
            BackupIncludeUserStt = false;
            // The "$" tokens are expanded by ClsBackup.GetFormatString. Its test shows $N becomes
            // the solution name, $P the solution folder and $Date the time as yyyyMMdd_HHmm. With
            // these defaults, solution Sol is written to <Sol's folder>/Backup/Sol_<date>.zip.
            BackupPath = Path.Combine("$P", "Backup");
            BackupName = "$N_$Date.zip";
            GmailSmtpHost = "smtp.gmail.com";
            GmailUsername = "";
            GmailPassword = "";
            GmailToOther = false;
            Gmail2OtherEmail = "";
            GmailSubject = "[GBackupSolution] $N - $Date";
        }

        //++++++++ PUBLIC METHODS +++++++
        public static ClsSetting LoadFromString(string data)
        {
            using (StringReader sr = new StringReader(data))
            {
                // XmlSerializer throws InvalidOperationException for malformed XML or a root
                // element other than ClsSetting, so a bad stored string fails here rather than
                // falling back to defaults.
                return (ClsSetting)new XmlSerializer(typeof(ClsSetting)).Deserialize(sr);
            }
        }

        /// <summary>
        /// Gives the same values as the constructor. It is a named entry for when no stored
        /// settings exist.
        /// </summary>
        public static ClsSetting LoadDefault()
        {
            return new ClsSetting();
        }
    }
}
