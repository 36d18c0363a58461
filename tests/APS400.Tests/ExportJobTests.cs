/*
 * Checks the export jobs. Card events are copied into the SBI and PWK2 databases, whose connection
 * strings are read from the configuration. A PozadavkyNaSpusteni row asking for an upload makes
 * the server send a frame to controller 1 and mark the request done. A status thread, run every
 * second here, writes the system and presence text files.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Jobs 23, 24 and 27: SBI event export and upload requests, PWK2 event export, the text
    /// status export files.
    /// </summary>
    public class ExportJobTests
    {
        [Fact]
        public void SbiGetsTheEventsAndItsUploadRequestStartsTheUpload()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                string sbi = h.Config.SelectSingleNode("/configuration/SBIInterface/SBIDatabase/@ConnectionString").Value;
                h.Scalar("insert into RidiciModuly (HWRidiciModul, Nazev, Priznaky) values (1, 'Controller', 0)");
                // Person 1 carries OsobniCislo P-17 and KlicHR2 17, which must appear in SBI as
                // PersNum and IDPerson.
                h.Scalar("insert into Osoby (OsobniCislo, KlicHR2, PIN) values ('P-17', 17, '')");
                h.Scalar("insert into Karty (ID_Osoba, Kod) values (1, '00000000001234AB')");
                h.Start();
                Assert.True(h.WaitDevices());
                h.Devices.Command("card 1 3 1 00000000001234AB");
                // The request starts in Stav 0; once it has been carried out, it must read Stav 1
                // with DatumACasVykonani set.
                h.Scalar("insert into PozadavkyNaSpusteni (Cesta, Stav) values ('upload', 0)");

                // TerminalCode is system * 256 + device.
                Assert.True(Harness.Wait(() => Convert.ToInt32(Harness.Scalar(sbi, "select count(*) from SBIEvents")) == 1));
                // Controller 1 with module 3 gives TerminalCode 1 * 256 + 3 = 259.
                Assert.Equal(1, Convert.ToInt32(Harness.Scalar(sbi, "select count(*) from SBIEvents where PersNum = 'P-17' and IDPerson = 17 and CardCode = '00000000001234AB' and TerminalCode = 259 and EventCode = 1 and ModeTF = 0")));
                Assert.True(h.Received("RX addr=01 type=12 data=02000000000000"));
                Assert.Equal(1, h.Count("select Stav from PozadavkyNaSpusteni"));
                Assert.NotNull(h.Scalar("select DatumACasVykonani from PozadavkyNaSpusteni"));

                // An event met while the databases are down is sent once they are back.
                h.Sql.Stop();
                h.Devices.Command("card 1 3 1 00000000001234AB");
                Assert.True(h.WaitLog(";Error;APS400SBIInterface;"));
                h.Sql.Start(h.SqlPort);
                // The test's own pooled connections died with the stand-in.
                SqlConnection.ClearAllPools();
                Assert.True(Harness.Wait(() => Convert.ToInt32(Harness.Scalar(sbi, "select count(*) from SBIEvents")) == 2));

                // Closed and opened again, the server still uploads on a request.
                h.Server.Close();
                h.Devices.ClearReceived();
                h.Server.Open(false);
                h.Scalar("insert into PozadavkyNaSpusteni (Cesta, Stav) values ('upload', 0)");
                Assert.True(Harness.Wait(() => h.Count("select count(*) from PozadavkyNaSpusteni where Stav = 1") == 2));
                Assert.True(h.Received("RX addr=01 type=12 data=02000000000000"));
            }
        }

        [Fact]
        public void Pwk2GetsTheEvents()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                string pwk2 = h.Config.SelectSingleNode("/configuration/PWK2Interface/PWK2Database/@ConnectionString").Value;
                h.Start();
                Assert.True(h.WaitDevices());
                h.Devices.Command("card 1 3 2 00000000001234AB 6");

                Assert.True(Harness.Wait(() => Convert.ToInt32(Harness.Scalar(pwk2, "select count(*) from PWK2Events")) == 1));
                // The PWK2 row keeps the raw system, device, event, card and reason (KeyCode 6) of
                // the command.
                Assert.Equal(1, Convert.ToInt32(Harness.Scalar(pwk2, "select count(*) from PWK2Events where SystemID = 1 and DeviceID = 3 and EventID = 2 and CardString = '00000000001234AB' and KeyCode = 6")));
            }
        }

        [Fact]
        public void StatusThreadWritesTheSystemAndPresenceFiles()
        {
            string folder = Harness.NewTempFolder();
            string system = Path.Combine(folder, "SystemStatus.txt");
            string presence = Path.Combine(folder, "PresenceStatus.txt");
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Attribute("/configuration/TxtStatusExport", "Period", "1");
                h.Config.SelectSingleNode("/configuration/TxtStatusExport/SystemStatusFileName").InnerText = system;
                h.Config.SelectSingleNode("/configuration/TxtStatusExport/PresenceStatusFileName").InnerText = presence;
                // Rooms 1 and 2 are tied to modules 1/3 and 1/4.
                h.Scalar("insert into Mistnosti (Nazev) values ('Lobby')");
                h.Scalar("insert into Mistnosti (Nazev) values ('Office')");
                h.Scalar("insert into SitoveModuly (HW_RidiciModul, HWSitovyModul, Id_Mistnost) values (1, 3, 1)");
                h.Scalar("insert into SitoveModuly (HW_RidiciModul, HWSitovyModul, Id_Mistnost) values (1, 4, 2)");
                // Person 1 last entered the lobby.
                h.Scalar("insert into Archiv (ID_Osoba, HWRidiciModul, HWSitovyModul, KodUdalosti, Duvod, DatumACas) values (1, 1, 4, 1, 0, @p0)", DateTime.Now.AddMinutes(-5));
                // This later row at module 3 puts person 1 in Lobby, so Lobby counts 1 and Office
                // counts 0.
                h.Scalar("insert into Archiv (ID_Osoba, HWRidiciModul, HWSitovyModul, KodUdalosti, Duvod, DatumACas) values (1, 1, 3, 1, 0, @p0)", DateTime.Now.AddMinutes(-1));
                // Controller status byte 1 bit 0: power.
                h.Devices.Command("input 1 1 0 1");
                h.Start();

                // 0000: system 1 connected (0); 0001: its power bit; 999998: no illegal access.
                Assert.True(Harness.Wait(() => Harness.ReadText(system).Contains("010000;0") && Harness.ReadText(system).Contains("010001;1")));
                Assert.Contains("999998;0", Harness.ReadText(system));
                Assert.Contains("999999;", Harness.ReadText(system));
                Assert.True(Harness.Wait(() => Harness.ReadText(presence).Contains("Lobby;1")));
                Assert.Contains("Office;0", Harness.ReadText(presence));
                // The presence file must begin with its Global_DateTime line.
                Assert.StartsWith("Global_DateTime = ", Harness.ReadText(presence));
            }
        }
    }
}
