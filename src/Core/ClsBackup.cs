/*
 * Collects the source, content, resource and optional reference files of the projects in the open
 * Visual Studio solution, packs them into a zip archive, and can then mail that archive through
 * Gmail SMTP. StartToBackup runs DoBackUp on a new thread, and DoBackUp chains three steps.
 * GetAllItems parses project files with regexes to fill ItemList and writes temporary ".bk" copies
 * of the solution and project files with rewritten paths. DoZip archives the items, adds up totals
 * and deletes the temporary copies. SendToGmail, when the backup is not local-only, mails an HTML
 * report with the archive attached. These steps share state only through instance fields, so the
 * order must be kept: SendToGmail reads BackupFile, NumberItem and the totals that DoZip sets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ionic.Zip;
using Ionic.Zlib;
using System.Net.Mail;
using System.Net;
using System.Net.Mime;
using System.IO;
using System.Threading;
using EnvDTE;
using GBackupSolution.Core;
using System.Text.RegularExpressions;

namespace GBackupSolution.Core
{
    class ClsBackup
    {
        /// <summary>
        /// Holds one file to back up, together with the statistics shown in the mail report;
        /// HieraryPath is the folder relative to the project directory and is used as the folder
        /// inside the zip.
        /// </summary>
        internal class ItemFile
        {

            // ++++++++ PROPERTIES +++++++++++++
            public string Name { get; set; }
            public string Path { get; set; }
            /// <summary>
            /// Starts empty so that a file found outside any project folder is stored directly
            /// under its project entry.
            /// </summary>
            public string HieraryPath { get; set; }
            public long Size { get; set; }
            public long LineCount { get; set; }
            public long CharCount { get; set; }
            public DateTime Time { get; set; }

            public string ProjectName { get; set; }
            /// <summary>
            /// When true, DoZip stores the file's ".bk" sibling under this file's own name instead
            /// of the file itself.
            /// </summary>
            public bool IsBackup { get; set; }


            //+++++++ CONTRUCTOR +++++++
            public ItemFile(string path)
            {
                Path = path;
                HieraryPath = "";
                Name = System.IO.Path.GetFileNameWithoutExtension(path);
                // For a missing path the counts stay zero and Time keeps its default value,
                // because no file is read.
                if (File.Exists(path))
                    GetDetailInfo();
            }

            //++++++++ PRIVATE METHODS +++++++
            private void GetDetailInfo()
            {
                // Counts lines with ReadLine, so line terminators are not counted as characters;
                // for example, "ab\r\ncde" gives LineCount 2 and CharCount 5.
                using (StreamReader sr = File.OpenText(Path))
                {
                    LineCount = 0;
                    CharCount = 0;
                    string s = sr.ReadLine();
                    while (s != null)
                    {
                        LineCount++;
                        CharCount += s.Length;
                        s = sr.ReadLine();
                    }
                    sr.Close();
                }
                // Size is the on-disk byte length, so it includes the terminators that CharCount
                // leaves out.
                FileInfo fi = new FileInfo(Path);
                Size = fi.Length;
                Time = fi.LastWriteTime;
            }
        }

        private EnvDTE80.DTE2 applicationObject;
        private string SolutionFile { get; set; }
        /// <summary>
        /// Temporary rewritten copy of the solution file; it is written in GetAllItems and deleted
        /// after the archive is saved.
        /// </summary>
        private string SolutionFileBackup { get { return SolutionFile + ".bk"; } }
        private string SolutionPath { get; set; }
        private string SolutionName { get; set; }
        private string BackupFile { get; set; }
        private int NumberItem { get; set; }
        private long TotalLine { get; set; }
        private long TotalChar { get; set; }
        private long UncompressSize { get; set; }

        /// <summary>
        /// Set once the first root project has produced the rewritten solution copy; it tells DoZip
        /// to archive that copy, and it is reset after saving.
        /// </summary>
        private bool NeedToReplace { get; set; }

        private List<ItemFile> ItemList { get; set; }
        /// <summary>
        /// Temporary ".bk" project copies that DoZip deletes once the archive has been saved.
        /// </summary>
        private List<string> DeleteList { get; set; }

        public ClsSetting settings;


        #region Constructor

        /// <summary>
        /// Captures the solution's file, folder and base name once, so later steps work on the
        /// solution that was open when this instance was created.
        /// </summary>
        public ClsBackup(EnvDTE80.DTE2 passedDTE)
        {
            applicationObject = passedDTE;
            SolutionFile = applicationObject.Solution.FileName;
            SolutionPath = Path.GetDirectoryName(SolutionFile);
            SolutionName = Path.GetFileNameWithoutExtension(SolutionFile);

            // Settings are kept as a string in the solution's Globals under "GBackupSolutionData".
            settings = applicationObject.Globals.get_VariableExists("GBackupSolutionData")
                                                ? ClsSetting.LoadFromString(applicationObject.Globals["GBackupSolutionData"] as string)
                                                : ClsSetting.LoadDefault(); // Load default when no settings are stored
            
            ItemList = new List<ItemFile>();
            DeleteList = new List<string>();
            NumberItem = 0;
            TotalLine = TotalChar = UncompressSize = 0;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns as soon as the worker thread has started; this catch only covers thread
        /// creation, because failures inside DoBackUp are reported by each step's own handler.
        /// </summary>
        public void StartToBackup()
        {
            try
            {
                System.Threading.Thread t = new System.Threading.Thread(new ThreadStart(DoBackUp));
                t.Start();
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.ToString(), "ClsBackup contructor error", System.Windows.Forms.MessageBoxButtons.OK);
            }
        }
        /// <summary>
        /// Each step returns false after it has already shown its own error, so a failed
        /// GetAllItems ends the run silently here.
        /// </summary>
        private void DoBackUp()
        {
            if (GetAllItems())
            {
                if (DoZip())
                {
                    // With local backup the archive is only written to disk; otherwise it is still
                    // written to disk first and then sent as an attachment.
                    if (settings.OtherBackupLocally)
                    {
                        if (settings.OtherPromptDone)
                        {
                            applicationObject.StatusBar.Text = "Backup solution to file successfully!";
                            System.Windows.Forms.MessageBox.Show("Backup solution to file successfully!", "Successfully!",
                                                                 System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        }
                    }
                    else
                    {
                        SendToGmail();
                    }
                }
                else
                {
                    applicationObject.StatusBar.Text = "FAILED to backup solution to file!";
                    System.Windows.Forms.MessageBox.Show("FAILED to backup solution to file!", "FAILED!",
                                                         System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);

                }
            }
        }

        /// <summary>
        /// For each project it reads the project file text and adds every referenced item through
        /// AddItemWithHierarchialStructure; the project file itself is added last, so
        /// ItemList[ItemList.Count - 1] refers to it afterwards.
        /// </summary>
        private bool GetAllItems()
        {
            try
            {
                applicationObject.StatusBar.Text = "Getting all project files...";
                foreach (Project proj in applicationObject.Solution.Projects)
                {
                    bool isRoot = false;                    
                    bool bIsBackUping = false;
                    string fileProj = "";
                    string projName = "";


                    if (proj.Name.Contains("Miscellaneous"))
                        continue;
                    // When the project's FileName or FullName equals its UniqueName, UniqueName is
                    // already a full path; otherwise it is relative to the solution folder.
                    if (proj.FileName == proj.UniqueName || proj.FullName == proj.UniqueName)
                    {
                        isRoot = true;
                        fileProj = proj.UniqueName;
                    }
                    else
                        fileProj = Path.Combine(SolutionPath, proj.UniqueName);
                        

                    if (!File.Exists(fileProj)) continue;

                    

                    // Only the first root project rewrites the solution copy. Example: for
                    // C:\Work\App\App\App.csproj the grandparent folder is C:\Work\App (11 chars),
                    // so "C:\Work\App\" is removed from the solution text, which leaves the entry
                    // as "App\App.csproj".
                    if (isRoot && !NeedToReplace)
                    {
                        File.Copy(SolutionFile, SolutionFileBackup, true);
                        
                        StreamReader sr = new StreamReader(SolutionFileBackup);
                        string slnText = sr.ReadToEnd();
                        sr.Close();
                        sr.Dispose();

                        File.Delete(SolutionFileBackup);
                        slnText = slnText.Replace(fileProj.Substring(0, Directory.GetParent(fileProj).Parent.FullName.Length + 1), "");

                        StreamWriter sw = new StreamWriter(SolutionFileBackup);
                        sw.Write(slnText);
                        sw.Close();
                        sw.Dispose();

                        NeedToReplace = true;
                    }

                    // The project's folder name, not its display name, becomes the project's
                    // folder inside the archive.
                    projName = Directory.GetParent(fileProj).Name;
                    StreamReader sReader = new StreamReader(fileProj);
                    string projText = sReader.ReadToEnd();
                    
                    // Get all .cs file
                    Regex regex = new Regex("<Compile Include=\"(.*?)\"", RegexOptions.Singleline);
                    MatchCollection mtchC = regex.Matches(projText);
                    foreach (Match mtch in mtchC)
                        AddItemWithHierarchialStructure(mtch.Groups[1].Value, fileProj, projName, false);


                    // Get all .htm, .html, .xml, .css, ... files
                    regex = new Regex("<Content Include=\"(.*?)\"", RegexOptions.Singleline);
                    MatchCollection mtchF = regex.Matches(projText);
                    foreach (Match mtch in mtchF)
                        AddItemWithHierarchialStructure(mtch.Groups[1].Value, fileProj, projName, false);
                    
                    
                    // Get embedded resources and the files they reference
                    regex = new Regex("<EmbeddedResource Include=\"(.*?)\"", RegexOptions.Singleline);
                    MatchCollection mtchR = regex.Matches(projText);
                    foreach (Match mtch in mtchR)
                    {
                        // The resx file just added is opened at once to find the external files it
                        // links to.
                        AddItemWithHierarchialStructure(mtch.Groups[1].Value, fileProj, projName, true);
                        StreamReader sl = new StreamReader(ItemList[ItemList.Count - 1].Path);
                        string resxText = sl.ReadToEnd();
                        // Matches data entries whose value starts with "..\" and captures the path
                        // up to the first ";"; for example,
                        // "..\Resources\logo.png;System.Drawing.Bitmap, ..." yields
                        // "Resources\logo.png", which is then resolved against the project folder.
                        regex = new Regex("<data name=\".*?\">\\r?\\n?[ \\t]*<value>..\\\\(.*?);.*?>\\r?\\n?[ \\t]*</data>");
                        MatchCollection mtchLn = regex.Matches(resxText);
                        foreach (Match ln in mtchLn)
                        {
                            AddItemWithHierarchialStructure(ln.Groups[1].Value, fileProj, projName, true);
                        }
                        sl.Close();
                        sl.Dispose();
                    }

                    if (settings.BackupIncludeRef)
                    {
                        regex = new Regex("<HintPath>(.*?)</HintPath>", RegexOptions.Singleline);
                        MatchCollection mtchRef = regex.Matches(projText);
                        if (mtchRef.Count > 0)
                        {
                            string projTextWithRefs = projText;
                            foreach (Match mt in mtchRef)
                            {
                                if (AddItemWithHierarchialStructure(mt.Groups[1].Value, fileProj, projName, true))
                                    ItemList[ItemList.Count - 1].HieraryPath = "References";
                                projTextWithRefs = projTextWithRefs.Replace(mt.Groups[1].Value, Path.Combine("References", Path.GetFileName(mt.Groups[1].Value)));
                            }
                            // The rewritten project text goes to a ".bk" sibling, and the real
                            // project file is left untouched.
                            if (File.Exists(fileProj + ".bk")) File.Delete(fileProj + ".bk");
                            StreamWriter sw = new StreamWriter(fileProj + ".bk");
                            sw.Write(projTextWithRefs);
                            sw.Close();
                            sw.Dispose();
                            bIsBackUping = true;
                            DeleteList.Add(fileProj + ".bk");


                        }
                    }

                    
                    AddItemWithHierarchialStructure(fileProj, fileProj, projName, false);
                    // Marks the project item, which is the last one added, so that DoZip stores
                    // the rewritten ".bk" text under the original project file name.
                    ItemList[ItemList.Count - 1].IsBackup = bIsBackUping;
                    sReader.Close();
                    sReader.Dispose();

                }
                return true;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// The archive layout is SolutionName\ProjectName\HieraryPath; the line, character and size
        /// totals for the mail report are added up here while items are added.
        /// </summary>
        private bool DoZip()
        {
            try
            {
                applicationObject.StatusBar.Text = "Compressing to backup file...";
                using (ZipFile zip = new ZipFile(Encoding.UTF8))
                {
                    // The stored compression setting is cast directly to the library's
                    // CompressionLevel value.
                    zip.CompressionLevel = (CompressionLevel)settings.BackupCompresionLvl;
                    // An empty or null password leaves the archive unencrypted; any other value
                    // turns on WinZip AES-256.
                    if (!String.IsNullOrEmpty(settings.BackupPass))
                    {
                        zip.Password = settings.BackupPass;
                        zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                    }

                    foreach (ItemFile item in ItemList)
                    {
                        string sdir = Path.Combine(Path.Combine(SolutionName, item.ProjectName), item.HieraryPath);
                        if (item.IsBackup)
                        {
                            ZipEntry z = zip.AddFile(item.Path + ".bk", sdir);
                            // Renames the entry so the ".bk" extension does not appear in the
                            // archive.
                            z.FileName = Path.Combine(sdir, Path.GetFileName(item.Path));
                        }
                        else
                            zip.AddFile(item.Path, sdir);

                        TotalLine += item.LineCount;
                        TotalChar += item.CharCount;
                        UncompressSize += item.Size;
                    }

                    if (settings.BackupIncludeUserStt)
                    {
                        string sDirSuo = Path.Combine(SolutionPath, SolutionName + ".suo");
                        if (File.Exists(sDirSuo)) zip.AddFile(sDirSuo, SolutionName);
                        string sDirUser = Path.Combine(SolutionPath, SolutionName + ".user");
                        if (File.Exists(sDirUser)) zip.AddFile(sDirUser, SolutionName);
                    }

                    if (NeedToReplace)
                    {
                        // Stores the rewritten solution copy under the name
                        // SolutionName\SolutionName.sln, so a restore sees a normal solution file.
                        zip.AddFile(SolutionFileBackup, SolutionName).FileName = 
                                Path.Combine(SolutionName, SolutionName) + ".sln";
                        //Backup sln file
                    }
                    else
                        zip.AddFile(SolutionFile, SolutionName);

                    // Counts every archive entry, including the solution file and any .suo or
                    // .user files, so it can be larger than ItemList.Count.
                    NumberItem = zip.Count;
                    // Both the folder and the file name accept the tokens handled by
                    // GetFormatString; the folder is created if it is missing.
                    string fPath = GetFormatString(settings.BackupPath);

                    if (!Directory.Exists(fPath))
                        Directory.CreateDirectory(fPath);
                    string fName = GetFormatString(settings.BackupName);
                    BackupFile = Path.Combine(fPath, fName);

                    zip.Save(BackupFile);

                    // Temporary files are removed only after a successful save; if Save throws,
                    // the catch returns false and the ".bk" files stay on disk.
                    if (NeedToReplace)
                    {
                        File.Delete(SolutionFileBackup);
                        NeedToReplace = false;
                    }
                    foreach (string deleteFile in DeleteList)
                        File.Delete(deleteFile);

                    return true;
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.ToString());
                return false;
            }
        }

        private bool SendToGmail()
        {
            try
            {
                applicationObject.StatusBar.Text = "Sending backuped files to Gmail...";
                string strGmail = settings.GmailUsername.Contains("@gmail.com")
                                    ? settings.GmailUsername
                                    : settings.GmailUsername + "@gmail.com";

                MailAddress address = !settings.GmailToOther
                                          ? new MailAddress(strGmail)
                                          : new MailAddress(settings.Gmail2OtherEmail);

                MailAddress from = new MailAddress(strGmail);
                MailMessage objMessage = new MailMessage(from, address);
                objMessage.Subject = GetFormatString(settings.GmailSubject);
                objMessage.IsBodyHtml = true;
                objMessage.BodyEncoding = System.Text.Encoding.UTF8;
                if (settings.GmailToOther) objMessage.CC.Add(from);

                StringBuilder sb = new StringBuilder();
                // The verbatim template uses backticks in place of double quotes, and these are
                // replaced before String.Format runs; any literal brace added to this HTML would
                // have to be doubled to survive the formatting.
                sb.Append(String.Format(@"<html>
                        <body>
                        <table width=`100%`>
                        <tr><td>
                        <table style=`width: 800px; font-family: Tahoma; font-size: 80%;` align=`left`>								
	                        <tr style=`font-weight: 700;`>
		                        <td colspan=`2` align=`center` style=`font-weight: 700;  font-size: medium`>
                                        <a href='http://www.codeproject.com' target=_blank >GBackupSolution Add-in</a> 
                                </td>
	                        </tr>
							<tr style=`font-weight: 700;`>
								<td><br></td>
							</tr>
	                        <tr style=`font-weight: 700;`>
		                        <td style=`width: 150px`>Backup Solution</td>
		                        <td style=`width: 650px; font-weight: 200`>{0}</td>
	                        </tr>
	                        <tr style=`font-weight: 700;`>
		                        <td style=`width: 150px`>Backup Date/Time</td>
		                        <td style=`width: 650px; font-weight: 200`>{1}</td>
	                        </tr>
	                        <tr style=`font-weight: 700;`>
		                        <td style=`width: 150px`>Files in Backup</td>
		                        <td style=`width: 650px; font-weight: 200`><b>{2}</b> files.</td>
	                        </tr>
							<tr style=`font-weight: 700;`>
		                        <td style=`width: 150px`>Statictis</td>
		                        <td style=`width: 650px; font-weight: 200`><b>{3}</b> lines and <b>{4}</b> characters.</td>
	                        </tr>
							<tr style=`font-weight: 700;`>
		                        <td style=`width: 150px`>Solution Size</td>
		                        <td style=`width: 650px; font-weight: 200`><b>{5}</b> / <b>{6}</b> (compress/uncompress).</td>
	                        </tr>
                        </table>
                      </td>
                    </tr>
                    <tr>
                        <td style=`font-family: Tahoma; font-size: 80%; font-weight: 700;`> Item list details:</td>
                    </tr>
                    <tr>
                        <td>".Replace("`", "\""), SolutionPath, DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"), NumberItem,
                        TotalLine, TotalChar, ByteFormatter.ToString(new FileInfo(BackupFile).Length),
                        ByteFormatter.ToString(UncompressSize)));

                sb.Append(@"<table style=`width: 800px; font-size: xx-small; font-family: Tahoma; border: 1px solid #663300; background-color: #FFFFCC` align=`left`>
                        <tr style=`font-weight: 700; font-size: 120%; border-style: solid; border-width: 1px; background: #CCCFFF`>
	                        <td style=`width: 150px`>File Name</td>
	                        <td style=`width: 400px`>Folder</td>
	                        <td style=`width: 90px`>Modified Date</td>
	                        <td style=`width: 50px` nowrap>Lines</td>
	                        <td style=`width: 60px` nowrap>Chars</td>
                        </tr>".Replace("`", "\""));

                foreach (ItemFile item in ItemList)
                {
                    // One table row is written per item, using the item's real disk folder, not
                    // its folder inside the archive.
                    sb.Append(String.Format(@"<tr>
		                        <td>{0}</td>
		                        <td>{1}</td>
		                        <td>{2}</td>
		                        <td>{3}</td>
		                        <td>{4}</td>
                        </tr>", Path.GetFileName(item.Path), Path.GetDirectoryName(item.Path), item.Time.ToString("yyyy-MM-dd hh:mm:ss"),
                        item.LineCount, item.CharCount));
                }

                sb.Append(@"</table></td>
                    </tr>
                    <tr>
                        <td align=`center` stype=`width: 80px; font-size: x-small; font-family: Tahoma;`>                         
                           Copyright &#169; 2010 by <a href='http://www.author.example' target=_blank >Backup Author</a>.  Contact to me via email:<a href=`mailto:author@mail.example`> author@mail.example</a>   
                         </td>
                    </tr>   
                    </body></html>".Replace("`", "\""));
                objMessage.Body = sb.ToString();

                // Attaches the archive that DoZip just saved, so this method must run after a
                // successful DoZip.
                Attachment attachFile = new Attachment(BackupFile);
                objMessage.Attachments.Add(attachFile);
                SmtpClient objClient = new SmtpClient();
                // Port 587 with EnableSsl makes the client upgrade the connection with STARTTLS,
                // and the host comes from the settings.
                objClient.Port = 587;
                objClient.EnableSsl = true;
                objClient.UseDefaultCredentials = false;
                objClient.Credentials = new NetworkCredential(strGmail, settings.GmailPassword);
                objClient.Host = settings.GmailSmtpHost;
                objClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                // int.MaxValue milliseconds makes the synchronous Send wait for large attachments
                // in practice without timing out.
                objClient.Timeout = int.MaxValue;
                objClient.Send(objMessage);

                applicationObject.StatusBar.Text = "Backup solution successfully to " + BackupFile;

                if (settings.OtherPromptDone)
                    System.Windows.Forms.MessageBox.Show("Send backup file to Gmail successfully!", "Successfully!",
                                                         System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return true;

            }
            catch (Exception e)
            {
                applicationObject.StatusBar.Text = "Send backup file to Gmail unsuccessfully";
                System.Windows.Forms.MessageBox.Show(e.ToString(), "Unsuccessfully!",
                                                     System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Its signature matches SmtpClient's SendCompleted event; UserState is read as a string
        /// token used only in the console log line.
        /// </summary>
        private void MClientSendCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Get the unique identifier for this asynchronous operation.
            String token = e.UserState as string;

            // Cancellation is only logged; which message box is shown depends on Error alone.
            if (e.Cancelled)
            {
                Console.WriteLine("[{0}] Send canceled.", token);
            }
            if (e.Error != null)
            {
                applicationObject.StatusBar.Text = "Send backup file to Gmail unsuccessfully";
                System.Windows.Forms.MessageBox.Show("FAILED to send backup file to Gmail.", "Unsuccessfully!",
                                                     System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
            else
            {
                applicationObject.StatusBar.Text = "Backup solution successfully to " + BackupFile;

                if (settings.OtherPromptDone)
                    System.Windows.Forms.MessageBox.Show("Send backup file to Gmail successfully!", "Successfully!",
                                                         System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }


        /// <summary>
        /// Returns false, and adds nothing, when the file is found neither as given nor relative to
        /// the project folder.
        /// </summary>
        private bool AddItemWithHierarchialStructure(string itemPath, string projPath, string projName, bool bIsResource)
        {
            // A path that exists as given, whether absolute or relative to the current directory,
            // is used directly; otherwise it is combined with the project's folder.
            ItemFile item = File.Exists(itemPath) ? new ItemFile(itemPath) : new ItemFile(Path.Combine(Path.GetDirectoryName(projPath), itemPath));

            if (!File.Exists(item.Path)) return false;

            item.ProjectName = projName;
            // Takes the path after the project folder and removes the file name. Example:
            // C:\Sln\App\Forms\Main.cs with project folder C:\Sln\App (10 chars) gives
            // "Forms\Main.cs", then "Forms\"; the project file itself gives "".
            item.HieraryPath = item.Path.Substring(Directory.GetParent(projPath).FullName.Length + 1).
                                Replace(Path.GetFileName(itemPath), "");
            // Resource and reference files keep their byte Size but report zero lines and
            // characters, so binary files do not distort the line statistics.
            if (bIsResource) item.LineCount = item.CharCount = 0;
            ItemList.Add(item);
            return true;
        }

        /// <summary>
        /// Replacement order matters: "$Date" is replaced before "$D", so it is not consumed as a
        /// day token; "$M" (month) and "$m" (minute) are told apart by case. Example: "$N_$h$m" for
        /// solution Shop at 09:05 gives "Shop_0905".
        /// </summary>
        public string GetFormatString(string strOrignal)
        {
            DateTime dt = DateTime.Now;
            return strOrignal
                .Replace("$N", SolutionName)
                .Replace("$P", SolutionPath)
                .Replace("$Date", dt.ToString("yyyyMMdd_HHmm"))
                .Replace("$Y", dt.Year.ToString())
                .Replace("$M", dt.Month.ToString("D2"))
                .Replace("$D", dt.Day.ToString("D2"))
                .Replace("$h", dt.Hour.ToString("D2"))
                .Replace("$m", dt.Minute.ToString("D2"))
                .Replace("$s", dt.Second.ToString("D2"));
        }

        #endregion

        #region Helper Class

        /// <summary>
        /// Chooses the largest unit the size reaches, using 1024-based units.
        /// </summary>
        public static class ByteFormatter
        {
            const long KB = 1024;
            const long MB = KB * KB;
            const long GB = MB * KB;
            const string BFormatPattern = "{0} b";
            const string KBFormatPattern = "{0:0} KB";
            const string MBFormatPattern = "{0:#,##0} MB";
            const string GBFormatPattern = "{0:#,##0.###} GB";

            public static string ToString(long size)
            {
                // Example: 1536 bytes is 1.5 KB, but the "{0:0}" pattern rounds it to "2 KB".
                // 1,610,612,736 bytes gives "1.5 GB" because the GB pattern keeps up to three
                // decimals. Negative sizes fall into the bytes branch.
                if (size < KB) return string.Format(BFormatPattern, size);
                if (size >= KB && size < MB) return string.Format(KBFormatPattern, size / (float)KB);
                if (size >= MB && size < GB) return string.Format(MBFormatPattern, size / (float)MB);
                return string.Format(GBFormatPattern, size / (float)GB);
            }
        }   

        #endregion
    }
}
