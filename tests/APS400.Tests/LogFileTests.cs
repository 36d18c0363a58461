using System;
using System.IO;
using System.Threading;
using APS400.LogFile;
using Xunit;

namespace APS400.Tests
{
    public class LogFileTests
    {
        [Fact]
        public void ItemsGoToTheDailyFileAndTheFeed()
        {
            string folder = Path.Combine(Path.GetTempPath(), "aps400log" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            APS400LogFile log = new APS400LogFile(folder);
            string fed = null;
            log.OnLogItem += (s, e) => fed = e.LogItem.Text;
            log.Add(new APS400LogItem(EventLevel.Warning, this, "line one"));
            log.Close();
            Assert.Equal("line one", fed);
            string[] files = Directory.GetFiles(folder);
            Assert.Single(files);
            Assert.Contains("line one", File.ReadAllText(files[0]));
        }
    }
}
