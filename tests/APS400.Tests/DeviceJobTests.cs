/*
 * Checks the polling side of the server. Each test adds devices to the harness and, where needed,
 * to the XML configuration, starts the server, and then sends device commands or monitor requests.
 * It waits for archive rows, log lines, device status, or the frames the devices receive. Device
 * objects are reached through h.Server.Lines so their status can be read directly, and
 * MonitorClient connects to the server's TCP port to read hex status lines.
 */
using System;
using System.Threading;
using System.Xml;
using APS400.DeviceInterface;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Jobs 2, 3, 4, 6 and 26: polling the APS 400 controller, the APSmini Plus and APSmini readers
    /// on a LAN line, restarting the line, binding rules from inputs to outputs.
    /// </summary>
    public class DeviceJobTests
    {
        [Fact]
        public void ControllerIsPolledAndItsStatusReachesARegisteredClient()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                // The controller is found by type on the first line, so its status can be polled
                // directly.
                Device controller = h.Server.Lines[0].Devices.Find(d => d is DeviceAPS400Controller);
                Assert.True(Harness.Wait(() => controller.GetDeviceStatus() == DeviceStatus.Connected));
                Assert.True(h.WaitLog("APS 400 Controller (HW Address = 1) - device information (Firmware Version = 5.30, Serial Number = 100001"));
                using (MonitorClient client = new MonitorClient(h.TcpPort))
                {
                    client.Send("000301");
                    Assert.NotNull(client.Next(l => l.StartsWith("0301")));
                    // The input command fields are device, status byte, bit and value; setting bit
                    // 3 of byte 20 makes that byte read 08.
                    h.Devices.Command("input 1 20 3 1");
                    // 03, address, then the 144 bytes of 0x73: byte 20 is at hex position 44.
                    string status = client.Next(l => l.StartsWith("0301") && l.Substring(44, 2) == "08");
                    // The 146 bytes, 03, the address and the 144 status bytes, appear as 292 hex
                    // characters.
                    Assert.Equal(2 * 146, status.Length);
                }
            }
        }

        [Fact]
        public void MiniPlusReaderEventIsReadWithCardReaderAndTime()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                h.Devices.Command("card 5 0 1 00000000001234AB 2");
                h.Devices.Command("card 5 0 3 000000000000BEEF");

                // The second event is read only once the first was deleted from the reader.
                Assert.True(Harness.Wait(() => h.Count("select count(*) from Archiv where KodKarty = '000000000000BEEF' and KodUdalosti = 3") == 1));
                // The reader's own events, sent as module 0, are archived under system 2 and
                // module 5.
                Assert.Equal(1, h.Count("select count(*) from Archiv where HWRidiciModul = 2 and HWSitovyModul = 5 and KodUdalosti = 1 and Duvod = 2 and KodKarty = '00000000001234AB'"));
                DateTime time = (DateTime)h.Scalar("select DatumACas from Archiv where KodKarty = '00000000001234AB'");
                // The archive time comes from the event and must lie within a minute of now.
                Assert.InRange(time, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void MiniReaderCardPresentEdgeBecomesOneEvent()
        {
            using (Harness h = new Harness())
            {
                XmlElement reader = h.Config.CreateElement("APSminiReader");
                reader.SetAttribute("HWAddress", "7");
                reader.SetAttribute("LineID", "1");
                reader.SetAttribute("SystemID", "3");
                h.Config.SelectSingleNode("/configuration/Devices").AppendChild(reader);
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Devices.AddMiniReader(7);
                h.Start();
                // The first event 0 row from the reader is awaited before any card is sent.
                Assert.True(Harness.Wait(() => h.Count("select count(*) from Archiv where HWRidiciModul = 3 and HWSitovyModul = 7 and KodUdalosti = 0") == 1));

                // A valid card (event 1) and an unknown one (event 3), each one status with the card.
                h.Devices.Command("card 7 0 1 0000000000ABCDEF");
                // Event code 0 in the command is archived as event 3 with the card, as the next
                // check shows.
                h.Devices.Command("card 7 0 0 0000000000000BAD");
                Assert.True(Harness.Wait(() => h.Count("select count(*) from Archiv where HWRidiciModul = 3 and HWSitovyModul = 7 and KodUdalosti = 3 and KodKarty = '0000000000000BAD'") == 1));
                Assert.Equal(1, h.Count("select count(*) from Archiv where HWRidiciModul = 3 and HWSitovyModul = 7 and KodUdalosti = 1 and KodKarty = '0000000000ABCDEF'"));

                // A card left on the reader is one event, however many polls see it.
                DeviceAPSminiReader device = (DeviceAPSminiReader)h.Server.Lines[0].Devices.Find(d => d is DeviceAPSminiReader);
                // Bit 0x80 of the reader's Status must be clear before the card is placed, so the
                // present command starts a new edge.
                Assert.True(Harness.Wait(() => (device.Status & 0x80) == 0));
                h.Devices.Command("present 7 1 000000000000C0DE 1");
                Assert.True(Harness.Wait(() => h.Count("select count(*) from Archiv where KodKarty = '000000000000C0DE'") == 1));
                // A further second of polling must not add a row for the same card.
                Thread.Sleep(1000);
                Assert.Equal(1, h.Count("select count(*) from Archiv where KodKarty = '000000000000C0DE'"));
            }
        }

        [Fact]
        public void LineIsRestartedWhenTheDevicesAreGoneAndTheyComeBack()
        {
            // Line 1 (controller 1, APSmini Plus reader 5) is restarted; line 2 carries reader 6
            // of the same system 2, whose status block spans both lines.
            DeviceStandIn.DeviceLine second = new DeviceStandIn.DeviceLine(2);
            second.AddMiniPlusReader(6);
            int port = second.Start(0);
            try
            {
                using (Harness h = new Harness())
                {
                    h.Attribute("/configuration/Lines/LAN", "LineRestartDelay", "1");
                    XmlElement line2 = (XmlElement)h.Config.SelectSingleNode("/configuration/Lines/LAN").CloneNode(false);
                    line2.SetAttribute("LineID", "2");
                    line2.SetAttribute("IPPort", port.ToString());
                    h.Config.SelectSingleNode("/configuration/Lines").AppendChild(line2);
                    XmlElement reader6 = (XmlElement)h.Config.SelectSingleNode("/configuration/Devices/APSminiPlusReader").CloneNode(false);
                    reader6.SetAttribute("HWAddress", "6");
                    reader6.SetAttribute("LineID", "2");
                    h.Config.SelectSingleNode("/configuration/Devices").AppendChild(reader6);
                    h.Devices.AddController(1);
                    h.Devices.AddMiniPlusReader(5);
                    h.Start();
                    CommunicationLine first = h.Server.Lines.Find(l => l.LineID == 1);
                    Assert.True(Harness.Wait(() => first.Devices.TrueForAll(d => d.GetDeviceStatus() == DeviceStatus.Connected)));

                    Assert.Null(h.Devices.Command("stop"));
                    Assert.True(h.WaitLog("Line (ID = 1) - restart", 60000));
                    Assert.Null(h.Devices.Command("start"));
                    Assert.True(Harness.Wait(() =>
                    {
                        CommunicationLine line = h.Server.Lines.Find(l => l.LineID == 1 && l != first);
                        return line != null && line.Status == CommunicationLineStatus.Opened
                            && line.Devices.TrueForAll(d => d.GetDeviceStatus() == DeviceStatus.Connected);
                    }, 30000));
                    h.Devices.Command("card 1 3 1 00000000001234AB");
                    Assert.True(Harness.Wait(() => h.Count("select count(*) from Archiv where KodKarty = '00000000001234AB'") == 1));
                    CommunicationLine restarted = h.Server.Lines.Find(l => l.LineID == 1 && l != first);
                    // The reader's Line must now point at the replacement line, not at the closed
                    // first one.
                    Assert.Same(restarted, ((DeviceAPSminiPlusReader)restarted.Devices.Find(d => d is DeviceAPSminiPlusReader)).Line);

                    // Reader 5's status after the restart: its lock released (0xC1), reader 6 online (0xC0).
                    using (MonitorClient client = new MonitorClient(h.TcpPort))
                    {
                        client.Send("000302");
                        Assert.NotNull(client.Next(l => l.StartsWith("0302")));
                        h.Devices.Command("input 5 9 0 1");
                        Assert.Equal("C1C0", client.Next(l => l.StartsWith("0302") && l.Substring(28, 2) == "C1").Substring(28, 4));
                    }
                }
            }
            finally
            {
                // The second line is stopped in finally, so it shuts down even when an assertion
                // fails.
                second.Stop();
            }
        }

        [Fact]
        public void InputOfTheSourceControllerSwitchesTheOutputOfTheTarget()
        {
            using (Harness h = new Harness())
            {
                // Shipped rule: system 1, module 1, input 1 -> system 1, module 2, output 1; and
                // module 0 (the controller's own inputs, numbered from 1) -> module 3, output 2.
                XmlElement rule = h.Config.CreateElement("BindingRule");
                rule.SetAttribute("SourceSystemID", "1");
                rule.SetAttribute("SourceModuleID", "0");
                rule.SetAttribute("SourceInputID", "1");
                rule.SetAttribute("TargetSystemID", "1");
                rule.SetAttribute("TargetModuleID", "3");
                rule.SetAttribute("TargetOutputID", "2");
                h.Config.SelectSingleNode("/configuration/BindingService").AppendChild(rule);
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                // At start, each rule's target is set off: module 2 output 1 and module 3 output 2
                // are sent to controller 1 as data 020100 and 030200.
                Assert.True(h.Received("RX addr=01 type=46 data=020100"));
                Assert.True(h.Received("RX addr=01 type=46 data=030200"));

                // Module N's inputs are the bits of status byte N + 7; input 0 leaves output 1 off.
                h.Devices.ClearReceived();
                h.Devices.Command("input 1 8 0 1");
                Assert.True(h.Received("RX addr=01 type=46 data=020100"));
                Assert.False(h.Received("RX addr=01 type=46 data=020101", 0));
                // Setting bit 1 of byte 8 switches the shipped rule's output on, which is sent as
                // data 020101.
                h.Devices.Command("input 1 8 1 1");
                Assert.True(h.Received("RX addr=01 type=46 data=020101"));
                // Bit 0 of byte 0 is the input of the added rule, whose target module 3 output 2
                // is then switched on.
                h.Devices.Command("input 1 0 0 1");
                Assert.True(h.Received("RX addr=01 type=46 data=030201"));
            }
        }
    }
}
