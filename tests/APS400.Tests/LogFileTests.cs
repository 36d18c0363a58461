/*
 * Checks the daily log file end to end: an old file and a non-log file of the same age are left in
 * the folder, two items of different levels are added, and once the feed reports Stopped the test
 * reads today's file. Items pass through the OnLogItem feed, only the Warning item reaches the
 * file, and with DeleteFiles set to 7 only the nine-day-old .log file is removed, with its
 * deletion fed as an item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APS400.LogFile;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Job 28: the daily log file, its automatic deletion and the OnLogItem feed.
    /// </summary>
    public class LogFileTests
    {
        [Fact]
        public void ItemsGoToTheDailyFileAndTheFeedAndOldFilesAreDeleted()
        {
            string folder = Harness.NewTempFolder();
            string old = Path.Combine(folder, "20000101.log");
            File.WriteAllText(old, "old");
            // Nine days is older than the seven-day limit set below, so this file must go.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-9));
            string other = Path.Combine(folder, "APS400Server.config");
            File.WriteAllText(other, "not a log file");
            // The same age, but the name is not a dated .log file, so it must be kept.
            File.SetLastWriteTime(other, DateTime.Now.AddDays(-9));
            List<string> fed = new List<string>();
            APS400LogFile log = new APS400LogFile(folder);
            log.OnLogItem += (s, e) => { lock (fed) { fed.Add(e.LogItem.Text); } };
            log.DeleteFiles = 7;
            log.Add(new APS400LogItem(EventLevel.Warning, this, "line one"));
            log.Add(new APS400LogItem(EventLevel.Debug, this, "not written"));
            log.Close();

            // Close finishes asynchronously; the Stopped item in the feed shows the file is
            // complete before it is read.
            Assert.True(Harness.Wait(() => { lock (fed) { return fed.Contains("Stopped"); } }));
            string today = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".log");
            string text = File.ReadAllText(today);
            Assert.Contains(";Warning;LogFileTests;line one", text);
            Assert.DoesNotContain("not written", text);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(other));
            Assert.Contains(fed, t => t.EndsWith("20000101.log - Deleted"));
        }
    }
}
