using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GBackupSolution.Core;
using Ionic.Zip;
using Xunit;

namespace GBackupSolution.Tests
{
    /// <summary>Backs a small solution up through the Visual Studio stand-in, which loads the add-in and runs its command.</summary>
    public class ClsBackupTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder tree and
        /// out folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "GBackupSolutionTests", Guid.NewGuid().ToString("N"));
        private readonly string sln;

        /// <summary>
        /// The fixture sets up traps for the backup. Missing.cs and Gone.dll are listed but never
        /// written. Lib.dll is reachable only through a HintPath that climbs to root/lib. Logo.png
        /// is named only inside the .resx.
        /// </summary>
        public ClsBackupTests()
        {
            // Sol/App lists one missing file; Outer lies outside the solution folder; "Miscellaneous Files" is left out
            sln = Write("Sol/Sol.sln", SlnLine("App", "App\\App.csproj") + SlnLine("Outer", Path.Combine(root, "Outer", "Outer.csproj"))
                                       + SlnLine("Miscellaneous Files", "Misc\\Misc.csproj"));
            Write("Sol/App/App.csproj", "<Project><ItemGroup><Compile Include=\"Program.cs\" /><Compile Include=\"Missing.cs\" />"
                                        + "<Content Include=\"page.html\" /><EmbeddedResource Include=\"Properties/Resources.resx\" />"
                                        + "<Reference Include=\"Gone\"><HintPath>../../lib/Gone.dll</HintPath></Reference>"
                                        + "<Reference Include=\"Lib\"><HintPath>../../lib/Lib.dll</HintPath></Reference></ItemGroup></Project>");
            Write("Sol/App/Program.cs", "class Program\n{\n}\n");
            Write("Sol/App/page.html", "<html></html>");
            // A ResXFileRef path is relative to the .resx, so ..\Logo.png from Sol/App/Properties
            // resolves to Sol/App/Logo.png, which the first test expects in the zip.
            Write("Sol/App/Properties/Resources.resx", "<root>\n  <data name=\"Logo\" type=\"System.Resources.ResXFileRef, System.Windows.Forms\">\n"
                                                       + "    <value>..\\Logo.png;System.Drawing.Bitmap, System.Drawing</value>\n  </data>\n</root>");
            Write("Sol/App/Logo.png", "PNG");
            // These two files appear in the zip only when BackupIncludeUserStt is true.
            Write("Sol/Sol.suo", "suo");
            Write("Sol/Sol.user", "user");
            Write("lib/Lib.dll", "MZ");
            Write("Outer/Outer.csproj", "<Project><ItemGroup><Compile Include=\"Outer.cs\" /></ItemGroup></Project>");
            Write("Outer/Outer.cs", "class Outer { }");
            // Misc lies inside the solution folder, yet no Misc entry is expected, because its
            // project is named "Miscellaneous Files".
            Write("Sol/Misc/Misc.csproj", "<Project><ItemGroup><Compile Include=\"Misc.cs\" /></ItemGroup></Project>");
            Write("Sol/Misc/Misc.cs", "class Misc { }");
        }

        public void Dispose()
        {
            // Recursive delete of everything the test wrote, including out, cwd and the settings
            // file.
            Directory.Delete(root, true);
        }

        #region Helpers

        private static string SlnLine(string name, string path)
        {
            return "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"" + name + "\", \"" + path + "\", \"{" + Guid.NewGuid() + "}\"\nEndProject\n";
        }

        private string Write(string path, string text)
        {
            string file = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>Runs "Backup Solution" through the stand-in, from a folder that holds none of the solution's files.</summary>
        private void Backup(string settings)
        {
            // Each test's fragment follows OtherPromptDone and BackupPath inside the root element.
            // It adds or overrides elements, and anything left out keeps its ClsSetting default.
            // BackupPath is absolute so ReadBackup knows where to look.
            string settingsFile = Write("settings.xml", "<ClsSetting><OtherPromptDone>false</OtherPromptDone><BackupPath>"
                                                        + Path.Combine(root, "out") + "</BackupPath>" + settings + "</ClsSetting>");
            string studio = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VisualStudio.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + studio + "\" \"" + sln + "\" \"" + settingsFile + "\"");
            start.WorkingDirectory = Directory.CreateDirectory(Path.Combine(root, "cwd")).FullName;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables.Remove("DISPLAY"); // a message box ends the process instead of waiting
            using (Process studioProcess = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot block
                // the child. The output becomes the failure message if the 60-second wait times
                // out.
                string output = studioProcess.StandardOutput.ReadToEnd();
                Assert.True(studioProcess.WaitForExit(60000), output);
            }
        }

        private ZipFile ReadBackup()
        {
            // Single fails the test when no backup or more than one was written. The "Sol_" prefix
            // comes from the default name "$N_$Date.zip" with $N = Sol.
            return ZipFile.Read(Directory.GetFiles(Path.Combine(root, "out"), "Sol_*.zip").Single());
        }

        private static string Read(ZipFile zip, string entry)
        {
            using (MemoryStream content = new MemoryStream())
            {
                zip[entry].Extract(content);
                return Encoding.UTF8.GetString(content.ToArray());
            }
        }

        /// <summary>The base64 body of the mail's part of that content type.</summary>
        private static byte[] Part(string eml, string contentType)
        {
            // Finds the header of the wanted part, skips to the blank line that ends its headers,
            // and captures the base64 lines that follow. Singleline lets ".*?" cross the other
            // header lines.
            Match part = Regex.Match(eml, "content-type: " + contentType + ".*?\r\n\r\n([A-Za-z0-9+/=\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Convert.FromBase64String(part.Groups[1].Value);
        }

        #endregion

        [Fact]
        public void BackupSolutionZipsEveryListedFile()
        {
            // The eight expected entries leave out Missing.cs, Gone.dll, Lib.dll, Misc, Sol.suo
            // and Sol.user. Ordinal order puts "Properties/" before "page.html" because uppercase
            // letters sort before lowercase.
            Backup("");
            using (ZipFile zip = ReadBackup())
                Assert.Equal(new[] { "Sol/App/App.csproj", "Sol/App/Logo.png", "Sol/App/Program.cs",
                                     "Sol/App/Properties/Resources.resx", "Sol/App/page.html", "Sol/Outer/Outer.cs", "Sol/Outer/Outer.csproj", "Sol/Sol.sln" },
                             zip.EntryFileNames.OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void BackupSolutionMailsTheZipWithAReportThroughGmail()
        {
            // The Gmail stand-in that tests/run.sh starts writes each mail it accepts into this folder
            string mailFolder = Environment.GetEnvironmentVariable("GMAIL_STANDIN_MAIL");
            // Files already in the folder are recorded first, so Except leaves only the mail this
            // test produced.
            string[] before = Directory.GetFiles(mailFolder, "*.eml");
            Backup("<OtherBackupLocally>false</OtherBackupLocally><GmailSmtpHost>localhost</GmailSmtpHost><GmailUsername>someone</GmailUsername>"
                   + "<GmailPassword>app-password</GmailPassword><GmailToOther>true</GmailToOther><Gmail2OtherEmail>friend@mail.example</Gmail2OtherEmail>"
                   + "<GmailSubject>Backup of $N</GmailSubject>");
            string eml = File.ReadAllText(Directory.GetFiles(mailFolder, "*.eml").Except(before).Single());

            // The sender is the username with "@gmail.com" added. With GmailToOther true, the
            // friend is the recipient and the sender gets a copy by Cc.
            Assert.Contains("\r\nFrom: someone@gmail.com\r\n", eml);
            Assert.Contains("\r\nTo: friend@mail.example\r\n", eml);
            Assert.Contains("\r\nCc: someone@gmail.com\r\n", eml);
            Assert.Contains("\r\nSubject: Backup of Sol\r\n", eml);
            string report = Encoding.UTF8.GetString(Part(eml, "text/html"));
            using (ZipFile zip = ZipFile.Read(new MemoryStream(Part(eml, "application/zip"))))
            {
                // The mailed zip holds the same eight files as a local backup. The report names
                // each file except the .sln, so seven <td> cells are checked.
                Assert.Equal(8, zip.Count);
                Assert.Contains("<b>8</b> files.", report);
                foreach (string entry in zip.EntryFileNames.Where(e => !e.EndsWith(".sln")))
                    Assert.Contains("<td>" + Path.GetFileName(entry) + "</td>", report);
            }
        }

        [Fact]
        public void BackupSolutionWithEveryOptionAddsReferencesUserFilesAndAPassword()
        {
            Write("Sol/Sol.sln.bk", "left by a backup that failed");
            Backup("<BackupIncludeRef>true</BackupIncludeRef><BackupIncludeUserStt>true</BackupIncludeUserStt><BackupPass>secret</BackupPass>");
            // No .bk file may remain anywhere under root after the backup, including the stray
            // Sol.sln.bk written above.
            Assert.Empty(Directory.GetFiles(root, "*.bk", SearchOption.AllDirectories));
            using (ZipFile zip = ReadBackup())
            {
                // With BackupIncludeRef, Lib.dll is copied into a References folder beside
                // App.csproj. Gone.dll does not exist and is skipped.
                Assert.Contains("Sol/App/References/Lib.dll", zip.EntryFileNames);
                Assert.Contains("Sol/App/Logo.png", zip.EntryFileNames); // the missing Gone.dll before Lib.dll moves nothing
                Assert.Equal(EncryptionAlgorithm.WinZipAes256, zip["Sol/App/Program.cs"].Encryption);
                Assert.Contains("Sol/Sol.suo", zip.EntryFileNames);
                Assert.Contains("Sol/Sol.user", zip.EntryFileNames);
                // Entries are AES-256 encrypted, so extracting without the password throws
                // BadPasswordException.
                Assert.Throws<BadPasswordException>(() => zip["Sol/App/Program.cs"].Extract(Stream.Null));
                zip.Password = "secret";
                Assert.Equal("class Program\n{\n}\n", Read(zip, "Sol/App/Program.cs"));
                // The zipped project's HintPath is rewritten to the copied reference, using the
                // platform separator Path.Combine gives.
                Assert.Contains("<HintPath>" + Path.Combine("References", "Lib.dll") + "</HintPath>", Read(zip, "Sol/App/App.csproj"));
                // Outer's absolute path in the zipped .sln becomes Outer/Outer.csproj, matching
                // its entry under Sol/Outer.
                Assert.Contains("\"" + Path.Combine("Outer", "Outer.csproj") + "\"", Read(zip, "Sol/Sol.sln"));
            }
        }

        [Fact]
        public void GetFormatStringFillsEachFieldAndKeepsDateWhole()
        {
            // Null settings mean no globals variable exists, so no stored options are available to
            // this instance.
            ClsBackup backup = new ClsBackup(VisualStudio.Program.Open(sln, null));
            DateTime before = DateTime.Now;
            string text = backup.GetFormatString("$N|$P|$Date|$Y|$M|$D|$h|$m|$s");
            DateTime after = DateTime.Now;
            Func<DateTime, string> expected = dt => "Sol|" + Path.GetDirectoryName(sln) + dt.ToString("|yyyyMMdd_HHmm|yyyy|MM|dd|HH|mm|ss");
            // Timestamps are read before and after the call, so the test still passes if the clock
            // crosses a minute while formatting. For example, 14:05 gives
            // "Sol|<folder>|yyyyMMdd_1405|…|14|05|ss".
            Assert.Contains(text, new[] { expected(before), expected(after) });
        }

        [Fact]
        public void ByteFormatterPicksTheUnitAtEachEdge()
        {
            // The invariant culture fixes the group separator as a comma, which the "1,024 MB"
            // case depends on.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("1023 b", ClsBackup.ByteFormatter.ToString(1023));
            Assert.Equal("1 KB", ClsBackup.ByteFormatter.ToString(1024));
            // 1048575 bytes is 1023.999 KB, which is shown rounded as 1024 KB. The unit only
            // becomes MB at exactly 1024 × 1024 bytes.
            Assert.Equal("1024 KB", ClsBackup.ByteFormatter.ToString(1024 * 1024 - 1));
            Assert.Equal("1 MB", ClsBackup.ByteFormatter.ToString(1024 * 1024));
            Assert.Equal("1,024 MB", ClsBackup.ByteFormatter.ToString(1024L * 1024 * 1024 - 1));
            Assert.Equal("1 GB", ClsBackup.ByteFormatter.ToString(1024L * 1024 * 1024));
        }
    }
}
