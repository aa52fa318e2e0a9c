/*
 * One test reads XML that sets two elements. It checks those take the given values while the
 * unlisted properties keep their constructor defaults.
 */
using GBackupSolution.Core;
using Xunit;

namespace GBackupSolution.Tests
{
    public class ClsSettingTests
    {
        [Fact]
        public void LoadFromStringKeepsTheDefaultsForElementsLeftOut()
        {
            ClsSetting settings = ClsSetting.LoadFromString("<ClsSetting><OtherBackupLocally>false</OtherBackupLocally>"
                                                            + "<BackupCompresionLvl>9</BackupCompresionLvl></ClsSetting>");
            Assert.False(settings.OtherBackupLocally);
            Assert.Equal(9, settings.BackupCompresionLvl);
            Assert.True(settings.OtherPromptDone);
            Assert.Equal("$N_$Date.zip", settings.BackupName);
            Assert.Equal("", settings.BackupPass);
            Assert.Equal("smtp.gmail.com", settings.GmailSmtpHost);
        }
    }
}
