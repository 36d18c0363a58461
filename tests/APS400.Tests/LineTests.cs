/*
 * Drives the line layer without the server: two tests open a real SocketLine to a DeviceStandIn
 * device line on a loopback port, and the rest feed packets, replies, timeouts and errors by hand
 * through the nested TestLine and TestDevice. TestLine exposes the protected GetPacket, _OnPacket,
 * _OnTimeout and _OnError of CommunicationLine so the test can stand in for the socket loop, and
 * TestDevice counts each callback after letting the base Device handle it, so the base rules still
 * run. Node turns an XML string into the configuration element that LoadConfigurationNode takes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using APS400.BaseTypes;
using APS400.DeviceInterface;
using APS400.LogFile;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Jobs 2 and 6 at the line level: a real SocketLine with its controller, and the rules of
    /// CommunicationLine and Device that polling and line restarts rest on.
    /// </summary>
    public class LineTests
    {
        [Fact]
        public void SocketLineConnectsTheControllerAndHandsOnItsStatus()
        {
            APS400LogFile log = new APS400LogFile(Harness.NewTempFolder());
            DeviceStandIn.DeviceLine peer = new DeviceStandIn.DeviceLine(0);
            peer.AddController(7);
            int port = peer.Start(0);
            SocketLine line = new SocketLine();
            line.LogFile = log;
            line.LoadConfigurationNode(Node("<LAN LineID='2' IPAddress='127.0.0.1' IPPort='" + port + "' ProtocolType='0' />"));
            DeviceAPS400Controller controller = new DeviceAPS400Controller(log);
            // The test expects the controller's LoadConfigurationNode to return 2, the LineID in
            // its node.
            Assert.Equal(2, controller.LoadConfigurationNode(Node("<APS400Controller HWAddress='7' LineID='2' />")));
            List<byte[]> status = new List<byte[]>();
            // The handler adds to the list while Wait reads it, so both sides lock it.
            controller.OnStatusData += (s, data) => { lock (status) { status.Add(data); } };
            line.AddDevice(controller);
            try
            {
                line.Open();
                Assert.True(Harness.Wait(() => controller.GetDeviceStatus() == DeviceStatus.Connected));
                // A status block is recognised by its first byte 0x03 and its second byte, the
                // controller's address 7.
                Assert.True(Harness.Wait(() => { lock (status) { return status.Exists(d => d[0] == 0x03 && d[1] == 7); } }));
            }
            finally
            {
                line.Close();
                peer.Stop();
                log.Close();
            }
            // Checked after the finally block, so Close must leave the line Closed even though the
            // peer was stopped after it.
            Assert.Equal(CommunicationLineStatus.Closed, line.Status);
        }

        [Fact]
        public void ASocketLineClosedWhileItReconnectsSendsAgainWhenReopened()
        {
            APS400LogFile log = new APS400LogFile(Harness.NewTempFolder());
            List<string> logged = new List<string>();
            log.OnLogItem += (s, e) => { lock (logged) { logged.Add(e.LogItem.Text); } };
            DeviceStandIn.DeviceLine peer = new DeviceStandIn.DeviceLine(0);
            peer.AddController(7);
            // A port that was free a moment ago and is not listened on yet, so every connect fails
            // until peer.Start(port) below.
            int port = Harness.FreePort();
            try
            {
                // Nothing listens at first. With a restart delay of 1 s the line is closed while its
                // first reconnect waits; with none, once the sixth failed connect asked for a line
                // restart. Reopened with the device there, the line polls the controller again.
                foreach (int delay in new int[] { 1, 0 })
                {
                    SocketLine line = new SocketLine();
                    line.LogFile = log;
                    line.LoadConfigurationNode(Node("<LAN LineID='2' IPAddress='127.0.0.1' IPPort='" + port + "' ProtocolType='0' LineRestartDelay='" + delay + "' />"));
                    DeviceAPS400Controller controller = new DeviceAPS400Controller(log);
                    controller.LoadConfigurationNode(Node("<APS400Controller HWAddress='7' LineID='2' />"));
                    line.AddDevice(controller);
                    int restarts = 0;
                    // The counter is per iteration because each pass builds a new line with its
                    // own handler.
                    line.OnRestart += (s, e) => restarts++;
                    try
                    {
                        line.Open();
                        // List.Remove returns true only once the reconnect entry is there, and
                        // removes it so a later pass cannot match an old entry.
                        Assert.True(delay == 1 ? Harness.Wait(() => { lock (logged) { return logged.Remove("Line (ID = 2) - reconnect"); } }) : Harness.Wait(() => restarts == 1));
                        line.Close();
                        peer.Start(port);
                        line.Open();
                        // Five seconds is enough only if reopening starts polling at once rather
                        // than carrying on the old reconnect or restart wait.
                        Assert.True(Harness.Wait(() => controller.GetDeviceStatus() == DeviceStatus.Connected, 5000));
                    }
                    finally
                    {
                        line.Close();
                        // Stopping the peer here frees the port for the next pass's
                        // peer.Start(port); the outer Stop repeats it in case a pass failed before
                        // this point.
                        peer.Stop();
                    }
                }
            }
            finally
            {
                peer.Stop();
                log.Close();
            }
        }

        [Fact]
        public void DevicesAreAskedInTurnRepliesTimeoutsAndErrorsGoToTheSender()
        {
            TestLine line = new TestLine();
            // ProtocolType 1 is expected to load as Standard8Bits, and MaxTimeouts 2 sets how many
            // timeouts the line takes before asking for a restart.
            line.LoadConfigurationNode(Node("<LAN LineID='4' ProtocolType='1' ResponseTimeout='900' LineRestartDelay='3' MaxTimeouts='2' />"));
            Assert.Equal(PacketType.Standard8Bits, line.PacketType);
            Assert.Equal(3, line.LineRestartDelay);
            TestDevice first = new TestDevice();
            TestDevice idle = new TestDevice();
            TestDevice second = new TestDevice();
            idle.Idle = true;
            line.AddDevice(first);
            line.AddDevice(idle);
            line.AddDevice(second);
            int restarts = 0;
            line.OnRestart += (s, e) => restarts++;
            line.Open();

            // The idle device returns no packet, so the line passes over it: first, second, then
            // first again.
            Packet a = line.Next();
            Packet b = line.Next();
            Assert.Same(first, a.Sender);
            Assert.Same(second, b.Sender);
            // This third packet is not used further; it only shows the turn wraps round past the
            // idle device.
            Assert.Same(first, line.Next().Sender);

            a.Status = Packet.PacketStatus.OK;
            // An OK reply reaches the sender's SetPacket, counted as Replies; an InvalidSum reply
            // reaches its Error instead.
            line.Reply(a);
            b.Status = Packet.PacketStatus.InvalidSum;
            line.Reply(b);
            Assert.Equal(1, first.Replies);
            Assert.Equal(1, second.Errors);

            line.TimedOut(a);
            Assert.Equal(0, restarts);
            // With MaxTimeouts 2 the first timeout leaves restarts at 0 and the second raises it
            // to 1; both still reach the sender's Timeout.
            line.TimedOut(a);
            Assert.Equal(1, restarts);
            Assert.Equal(2, first.Timeouts);

            // A line error asks for a restart while the line is open, but not once its status is
            // Closing.
            line.Failed(null);
            Assert.Equal(2, restarts);
            line.Status = CommunicationLineStatus.Closing;
            line.Failed(null);
            Assert.Equal(2, restarts);
            line.Close();
            // Close calls Disconnected on every device, the idle one included, so the three
            // counters add up to 3.
            Assert.Equal(3, first.Disconnects + idle.Disconnects + second.Disconnects);
        }

        [Fact]
        public void ADeviceAsksForAReconnectAfterThirtyTimeoutsInARow()
        {
            TestDevice device = new TestDevice();
            int requests = 0;
            device.OnReconnectRequest += (s, e) => requests++;
            // One packet is reused; only its sender matters to Timeout and SetPacket.
            Packet packet = new Packet(device, 1, 0x01, new byte[0]);
            for (int i = 0; i < 29; i++)
            {
                device.Timeout(packet);
            }
            // A reply in between resets the run of timeouts, so the 29 that follow count from
            // zero; without it the 58 in total would already have asked for a reconnect.
            device.SetPacket(packet);
            for (int i = 0; i < 29; i++)
            {
                device.Timeout(packet);
            }
            Assert.Equal(0, requests);
            // The thirtieth timeout in a row is the first to raise OnReconnectRequest.
            device.Timeout(packet);
            Assert.Equal(1, requests);
        }

        /// <summary>
        /// Returns the root element of a fresh document, the form LoadConfigurationNode reads.
        /// </summary>
        private static XmlNode Node(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        private class TestLine : CommunicationLine
        {
            public TestLine()
            {
                // Each test line writes to its own new temp folder so tests share no log file.
                LogFile = new APS400LogFile(Harness.NewTempFolder());
            }

            public override string GetDescription()
            {
                return "test line";
            }

            public Packet Next()
            {
                // Uses the packet type loaded from the LAN node, as a running line would.
                return GetPacket(_packetType);
            }

            public void Reply(Packet packet)
            {
                _OnPacket(this, packet);
            }

            public void TimedOut(Packet packet)
            {
                _OnTimeout(this, packet);
            }

            public void Failed(Packet packet)
            {
                _OnError(this, packet);
            }
        }

        private class TestDevice : Device
        {
            public bool Idle;
            public int Replies;
            public int Timeouts;
            public int Errors;
            public int Disconnects;

            public TestDevice()
                : base(new APS400LogFile(Harness.NewTempFolder()))
            {
            }

            public override string GetDescription()
            {
                return "test device";
            }

            public override bool SetCommand(byte[] command, int attempt)
            {
                return false;
            }

            public override DeviceStatus GetDeviceStatus()
            {
                return DeviceStatus.Connected;
            }

            public override Packet GetPacket(PacketType packetType)
            {
                // Returning null marks the device as having nothing to send this turn.
                return Idle ? null : new Packet(this, 1, 0x01, new byte[0]);
            }

            public override bool IsCardEvent(Event e)
            {
                return false;
            }

            public override void SetPacket(Packet packet)
            {
                // The base call runs first so the Device rules, such as resetting the timeout run,
                // still apply before the count.
                base.SetPacket(packet);
                Replies++;
            }

            public override void Timeout(Packet packet)
            {
                base.Timeout(packet);
                Timeouts++;
            }

            public override void Error(Packet packet)
            {
                base.Error(packet);
                Errors++;
            }

            public override void Disconnected()
            {
                base.Disconnected();
                Disconnects++;
            }
        }
    }
}
