using System;
using System.IO;
using System.Text;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Job 21: online authorization through the plug-in or service mode; job 22: online printing
    /// through the plug-in at a controller and at an APSmini Plus reader.
    /// </summary>
    public class PluginJobTests
    {
        /// <summary>
        /// Both authorization tests use this file, and each overwrites it with the one listed card,
        /// 00000000001234AB.
        /// </summary>
        private static readonly string AuthCards = Path.Combine(Harness.BinFolder, "AuthCards.txt");

        [Fact]
        public void OnlineAuthorizationIsAnsweredByThePlugin()
        {
            File.WriteAllText(AuthCards, "00000000001234AB\n");
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                // 0x7D: reader, result (1 granted, 2 refused).
                h.Devices.Command("auth 1 3 00000000001234AB 1234");
                Assert.True(h.Received("RX addr=01 type=7D data=0301"));
                h.Devices.Command("auth 1 4 000000000000BEEF");
                // Card 000000000000BEEF is not in the list, so reader 4 gets result 02.
                Assert.True(h.Received("RX addr=01 type=7D data=0402"));
            }
        }

        [Fact]
        public void ServiceModeAnswersEveryRequestWithTheServiceResponse()
        {
            File.WriteAllText(AuthCards, "00000000001234AB\n");
            using (Harness h = new Harness())
            {
                h.Attribute("/configuration/OnlineAuthorizationPlugin", "ServiceModeEnabled", "True");
                h.Attribute("/configuration/OnlineAuthorizationPlugin", "ServiceModeResponse", "2");
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                h.Devices.Command("auth 1 3 00000000001234AB");
                // The card is listed and would be granted, yet the reply for reader 3 carries the
                // configured service response 2.
                Assert.True(h.Received("RX addr=01 type=7D data=0302"));
            }
        }

        [Fact]
        public void PrintRequestsAreAnsweredWithThePluginsCommands()
        {
            string text = Hex("Card 00000000001234AB");
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                // Controller: 0xF9 to the module, each command as module, length, 02, command.
                h.Devices.Command("print 1 3 00000000001234AB");
                Assert.True(h.Received("RX addr=01 type=F9 data=03010200"));
                // The length byte counts the bytes after 02. Here 04 0000 plus the 21 text bytes
                // is 24, which is 0x18; the lone command 00 gives 01, and 0801 gives 02.
                Assert.True(h.Received("RX addr=01 type=F9 data=031802040000" + text));
                Assert.True(h.Received("RX addr=01 type=F9 data=0302020801"));
                // APSmini Plus reader: a valid card in its status; each command as a Print (0x05).
                h.Devices.Command("print 5 0 00000000001234AB");
                Assert.True(h.Received("RX addr=05 type=05 data=00"));
                Assert.True(h.Received("RX addr=05 type=05 data=040000" + text));
                Assert.True(h.Received("RX addr=05 type=05 data=0801"));
            }
        }

        private static string Hex(string text)
        {
            // BitConverter gives uppercase pairs joined by dashes, so "Ca" becomes 43-61. Dropping
            // the dashes matches the frames' hex.
            return BitConverter.ToString(Encoding.ASCII.GetBytes(text)).Replace("-", string.Empty);
        }
    }
}
