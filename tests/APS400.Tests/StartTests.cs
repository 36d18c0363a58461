/*
 * Starts the whole server through Harness and checks its log, and round-trips the configuration
 * model through XML. The first test closes the server itself and then reads the daily log file in
 * the data folder; the second checks that a password holding connection-string separators survives
 * SaveCfg and LoadCfg; the third saves a LAN line and a controller, parses them back, then puts
 * those same nodes into the shipped configuration in place of its lines and devices and expects
 * the server to log them as added.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using APS400.BaseTypes;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Job 1: the server starts from the configuration in its data folder and closes cleanly;
    /// job 29: what the configuration model saves, the server loads.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void ServerStartsFromItsDataFolderAndCloses()
        {
            string logFile = Path.Combine(Harness.DataFolder, "Log Files", DateTime.Now.ToString("yyyyMMdd") + ".log");
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                Assert.True(h.WaitLog("System database - opened"));
                Assert.True(h.WaitLog("Device APS400Controller, HWAddress = 1, bound on LineID = 1, AuthorizationType = Online - added"));
                Assert.True(h.WaitLog("Communication line (ID = 1) - opened"));
                h.Server.Close();
                // Cleared so that Harness.Dispose does not close the server a second time.
                h.Server = null;
            }
            // The log writer stops after the server closes, so the file is polled until its last
            // item appears.
            Assert.True(Harness.Wait(() => File.ReadAllText(logFile).Contains("APS400LogFile;Stopped")));
            Assert.Contains("APS400Server;Version = 1.0.0.0 - closing", File.ReadAllText(logFile));
        }

        [Fact]
        public void DatabaseSettingsHoldingSeparatorsAreSavedAndLoadedWhole()
        {
            SystemDatabaseCfg database = new SystemDatabaseCfg();
            database.ServerName = "127.0.0.1,14330";
            database.LoginName = "sa";
            // The password holds '=' and ';', the separators of a connection string, so SaveCfg
            // must quote it for SqlConnectionStringBuilder to read it back whole.
            database.Password = "a=b;c";
            XmlElement node = database.SaveCfg(new XmlDocument());
            Assert.Equal("a=b;c", new SqlConnectionStringBuilder(node.GetAttribute("ConnectionString")).Password);

            SystemDatabaseCfg back = new SystemDatabaseCfg();
            back.LoadCfg(node);
            Assert.Equal("a=b;c", back.Password);
            Assert.Equal("sa", back.LoginName);
            Assert.Equal("127.0.0.1,14330", back.ServerName);
        }

        [Fact]
        public void WhatTheConfigurationModelSavesTheServerLoads()
        {
            LANCfg line = new LANCfg();
            line.LineID = 3;
            line.ProtocolType = PacketType.Standard8Bits;
            line.IPPort = 10005;
            ControllerCfg controller = new ControllerCfg();
            controller.HWAddress = 4;
            controller.LineID = 3;
            controller.AuthorizationType = AuthorizationType.Online;
            // Polling bytes 1 and 115 are expected back in the same order and logged as "1,115".
            controller.Polling.AddRange(new byte[] { 1, 115 });

            XmlDocument doc = new XmlDocument();
            XmlElement lineNode = line.SaveCfg(doc);
            XmlElement controllerNode = controller.SaveCfg(doc);
            LANCfg lineBack = LANCfg.Parse(lineNode);
            ControllerCfg controllerBack = ControllerCfg.Parse(controllerNode);
            Assert.Equal(PacketType.Standard8Bits, lineBack.ProtocolType);
            Assert.Equal(10005, lineBack.IPPort);
            Assert.Equal(AuthorizationType.Online, controllerBack.AuthorizationType);
            Assert.Equal(new byte[] { 1, 115 }, controllerBack.Polling.ToArray());

            using (Harness h = new Harness())
            {
                // All shipped lines and devices are removed so that only the two saved nodes
                // configure the server.
                h.Remove("/configuration/Lines/*");
                h.Remove("/configuration/Devices/*");
                // The saved nodes belong to another XmlDocument, so they must be imported before
                // they can be appended here.
                h.Config.SelectSingleNode("/configuration/Lines").AppendChild(h.Config.ImportNode(lineNode, true));
                h.Config.SelectSingleNode("/configuration/Devices").AppendChild(h.Config.ImportNode(controllerNode, true));
                h.Start();
                // Nothing listens on 10005; the test only needs the line and device to be added,
                // with Standard8Bits shown as "8 data bits".
                Assert.True(h.WaitLog("Communication line LAN (ID = 3, IPAddress = 127.0.0.1, IPPort = 10005, ProtocolType = 8 data bits) - added"));
                Assert.True(h.WaitLog("Device APS400Controller, HWAddress = 4, bound on LineID = 3, AuthorizationType = Online - added"));
                Assert.True(h.WaitLog("APS 400 Controller (HW Address = 4) - user defined polling: 1,115"));
            }
        }
    }
}
