/*
 * Runs the server against a harness that scripts devices on a LAN line and holds an SQL database,
 * then checks what the database-side jobs write: archive rows, card releases, licence log lines,
 * guard-tour actions, saved device configuration, alarm events, heartbeat and version rows, and
 * the lost-events file. Each test adds devices and seeds rows before h.Start, then drives the
 * devices with text commands and polls the database, log or files with Harness.Wait, because the
 * jobs answer on the server's own threads. Disposing the harness ends each test; the lost-events
 * test closes the server itself first.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Jobs 9, 13-19: archiving events, card expiry, licence check, guard tours, device
    /// configuration, illegal-access evaluation, heartbeat and version rows, lost events on close.
    /// </summary>
    public class DatabaseJobTests
    {
        /// <summary>
        /// A card event with reason 7 and a door event must become two archive rows and two lines
        /// in Events.txt, the file read from the bin folder to see what the event plugin received.
        /// </summary>
        [Fact]
        public void DeviceEventIsArchivedAndHandedToTheEventPlugin()
        {
            // The file is deleted first, so the Contains checks below can only match lines written
            // during this run.
            string events = Path.Combine(Harness.BinFolder, "Events.txt");
            File.Delete(events);
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                // Person 1 with an empty PIN owns card 1, so the archived card event can be
                // matched to ID_Osoba = 1 and ID_Karta = 1.
                h.Scalar("insert into Osoby (PIN) values ('')");
                h.Scalar("insert into Karty (ID_Osoba, Kod) values (1, '00000000001234AB')");
                h.Start();
                Assert.True(h.WaitDevices());
                // The first two command fields give the device address and a module number:
                // controller 1 with module 3 is archived as HWRidiciModul 1 and HWSitovyModul 3,
                // followed by the event code, the card and the optional reason 7.
                h.Devices.Command("card 1 3 1 00000000001234AB 7");
                h.Devices.Command("card 1 3 5 00000000001234AB");

                // Archiving is asynchronous, so the row count is polled rather than read once.
                Assert.True(Harness.Wait(() => h.Count("select count(*) from Archiv") == 2));
                Assert.Equal(1, h.Count("select count(*) from Archiv where HWRidiciModul = 1 and HWSitovyModul = 3 and KodUdalosti = 1 and Duvod = 7 and KodKarty = '00000000001234AB' and ID_Osoba = 1 and ID_Karta = 1"));
                // Event 5 (door opened) is no card event: archived without the card.
                Assert.Equal(1, h.Count("select count(*) from Archiv where KodUdalosti = 5 and KodKarty = '' and ID_Karta is null"));
                // Event lines are tab-separated, and the door event carries an empty card field
                // and reason 0. Only this line is waited for; the card event's line is then read
                // without waiting, because that event was sent first.
                Assert.True(Harness.Wait(() => Harness.ReadText(events).Contains("\t1\t3\t5\t\t0")));
                Assert.Contains("\t1\t3\t1\t00000000001234AB\t7", Harness.ReadText(events));
            }
        }

        /// <summary>
        /// With PouzivatExpiraci set to 1, person 1 expired yesterday and person 2 expires
        /// tomorrow. Only card E1 must be deleted from both devices, unlinked from its person,
        /// flagged, archived and logged.
        /// </summary>
        [Fact]
        public void ExpiredCardIsReleasedAndRemovedFromTheDevices()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.AddDevicesRows();
                h.Scalar("update Promenne set Hodnota = 1 where Nazev = 'PouzivatExpiraci'");
                // The two persons get IDs 1 and 2 in insert order, and the two card rows below
                // depend on that order.
                h.Scalar("insert into Osoby (PIN, Expirace) values ('', @p0)", DateTime.Now.AddDays(-1));
                h.Scalar("insert into Osoby (PIN, Expirace) values ('', @p0)", DateTime.Now.AddDays(1));
                h.Scalar("insert into Karty (ID_Osoba, Kod) values (1, '00000000000000E1')");
                h.Scalar("insert into Karty (ID_Osoba, Kod) values (2, '00000000000000E2')");
                h.Start();

                // The type 81 frame carries the card code byte-reversed: 00000000000000E1 arrives
                // as E100000000000000, at controller 1 and at reader 5 alike.
                Assert.True(h.Received("RX addr=01 type=81 data=E100000000000000"));
                Assert.True(h.Received("RX addr=05 type=81 data=E100000000000000"));
                Assert.Null(h.Scalar("select ID_Osoba from Karty where IDKarta = 1"));
                // h.Count returns the first column as a number, so this compares the Priznaky
                // value itself (2), not a row count.
                Assert.Equal(2, h.Count("select Priznaky from Karty where IDKarta = 1"));
                // The release is archived as event 5 for controller 1, still naming the card and
                // its former person.
                Assert.Equal(1, h.Count("select count(*) from Archiv where ID_Karta = 1 and ID_Osoba = 1 and HWRidiciModul = 1 and KodUdalosti = 5"));
                Assert.True(h.Logged("System Database - card expired (00000000000000E1)"));
                // Person 2's card keeps its owner because that person's Expirace is still in the
                // future.
                Assert.Equal(2, h.Count("select ID_Osoba from Karty where IDKarta = 2"));
            }
        }

        /// <summary>
        /// The devices report no licence, so each module that has rows in the database is logged as
        /// a violation and the Moduly value is written as 0.
        /// </summary>
        [Fact]
        public void ModulesAreRefusedWhenTheDevicesReportNoLicence()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.AddDevicesRows();
                // One Dochazka_Cfg row names controller 1 alone and the other names system 2 with
                // device 5, which is why the two log lines below use different forms.
                h.Scalar("insert into Dochazka_Cfg (HWRidiciModul, HWSitovyModul) values (1, 3)");
                h.Scalar("insert into Dochazka_Cfg (HWRidiciModul, HWSitovyModul) values (2, 5)");
                h.Scalar("insert into Trasy default values");
                h.Start();

                Assert.True(h.WaitLog("licence violation: Use of the Time & Attendance module is not allowed on the device with ID = 1."));
                Assert.True(h.WaitLog("licence violation: Use of the Time & Attendance module is not allowed on the device with System ID = 2 and Device ID = 5."));
                Assert.True(h.WaitLog("licence violation: Use of the Visitors module is not allowed on any device."));
                // The test first waits for the Moduly row to exist and only then reads its value
                // as a number.
                Assert.True(Harness.Wait(() => h.Scalar("select Hodnota from Promenne where Nazev = 'Moduly'") != null));
                Assert.Equal(0, h.Count("select Hodnota from Promenne where Nazev = 'Moduly'"));
            }
        }

        /// <summary>
        /// Three checkpoints lie on route 1 and none on route 2. Six tours in different states must
        /// gain the expected gtAkce rows and states, first on their own and then after person 1's
        /// card is used at Gate.
        /// </summary>
        [Fact]
        public void GuardToursChangeStateAndRecordTheirActions()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                // All times derive from one now, so each tour's Upozorneni and Zacatek keep a
                // fixed order relative to the moment the server starts.
                DateTime now = DateTime.Now;
                h.Scalar("insert into Osoby (PIN) values ('')");
                h.Scalar("insert into Karty (ID_Osoba, Kod) values (1, '00000000000000C1')");
                h.Scalar("insert into gtKontrolniBod (Nazev, HW_RidiciModul, HW_SitovyModul) values ('Gate', 1, 3)");
                h.Scalar("insert into gtKontrolniBod (Nazev, HW_RidiciModul, HW_SitovyModul) values ('Yard', 1, 4)");
                h.Scalar("insert into gtKontrolniBod (Nazev, HW_RidiciModul, HW_SitovyModul) values ('Hall', 1, 5)");
                h.Scalar("insert into gtTrasa (Nazev, MinCas, MaxCas) values ('Round', 0, 600)");
                // Route 1 visits Gate, Yard and Hall in Poradi order 0, 1 and 2.
                h.Scalar("insert into gtTrasaKontrolniBod (Id_Trasa, Id_KontrolniBod, Poradi) values (1, 1, 0)");
                h.Scalar("insert into gtTrasaKontrolniBod (Id_Trasa, Id_KontrolniBod, Poradi) values (1, 2, 1)");
                h.Scalar("insert into gtTrasaKontrolniBod (Id_Trasa, Id_KontrolniBod, Poradi) values (1, 3, 2)");
                // From Gate to Yard with no time to spare: Yard is missed right after Gate, and
                // Hall's window then runs from Yard.
                h.Scalar("insert into gtCasPresunu (Id_KontrolniBodOd, Id_KontrolniBodDo, MinCas, MaxCas) values (1, 2, 0, 0)");
                // Yard to Hall allows 60 to 600; once Yard counts as missed, Hall's action is
                // expected to receive a MinCas.
                h.Scalar("insert into gtCasPresunu (Id_KontrolniBodOd, Id_KontrolniBodDo, MinCas, MaxCas) values (2, 3, 60, 600)");
                // Route 2 has no gtTrasaKontrolniBod rows, and tour 4 depends on this.
                h.Scalar("insert into gtTrasa (Nazev) values ('Empty')");
                // Tour 1 is due to start, tour 2 was never started, tour 3 runs with one guard.
                h.Scalar("insert into gtObchuzka (Id_Trasa, Stav, Upozorneni, Zacatek) values (1, 0, @p0, @p1)", now.AddHours(-1), now.AddHours(1));
                h.Scalar("insert into gtObchuzka (Id_Trasa, Stav, Upozorneni, Zacatek) values (1, 0, @p0, @p1)", now.AddHours(-2), now.AddHours(-1));
                h.Scalar("insert into gtObchuzka (Id_Trasa, Stav, Upozorneni, Zacatek) values (1, 3, @p0, @p1)", now.AddHours(-2), now.AddHours(-1));
                h.Scalar("insert into gtObchuzkaUzivatel (Id_Obchuzka, Id_Osoba) values (3, 1)");
                // Running tours that finish at once: 4 on a route without checkpoints, 5 with no
                // guards, 6 with no action left pending or missed.
                h.Scalar("insert into gtObchuzka (Id_Trasa, Stav, Upozorneni, Zacatek) values (2, 3, @p0, @p1)", now.AddHours(-2), now.AddHours(-1));
                h.Scalar("insert into gtObchuzka (Id_Trasa, Stav, Upozorneni, Zacatek) values (1, 3, @p0, @p1)", now.AddHours(-2), now.AddHours(-1));
                h.Scalar("insert into gtObchuzka (Id_Trasa, Stav, Upozorneni, Zacatek) values (1, 3, @p0, @p1)", now.AddHours(-2), now.AddHours(-1));
                h.Scalar("insert into gtAkce (Id_Obchuzka, Id_KontrolniBod, Stav, Typ) values (6, 1, 2, 3)");
                h.Start();
                Assert.True(h.WaitDevices());

                // Tour 3 must hold one pending Typ 3 action in Stav 1 for each of its three
                // checkpoints before the card is sent, so the card has an action to complete.
                Assert.True(Harness.Wait(() => h.Count("select count(*) from gtAkce where Id_Obchuzka = 3 and Typ = 3 and Stav = 1") == 3));
                // Tours 4, 5 and 6 each end with one Typ 4 action in Stav 2 and move to Stav 4.
                Assert.True(Harness.Wait(() => h.Count("select count(*) from gtAkce where Id_Obchuzka > 3 and Typ = 4 and Stav = 2") == 3));
                Assert.Equal(3, h.Count("select count(*) from gtObchuzka where IdObchuzka > 3 and Stav = 4"));
                // Person 1, tour 3's only guard, uses a valid card at Gate (controller 1, module
                // 3).
                h.Devices.Command("card 1 3 1 00000000000000C1");

                // Count reads Stav directly; tour 3 must reach state 5.
                Assert.True(Harness.Wait(() => h.Count("select Stav from gtObchuzka where IdObchuzka = 3") == 5));
                Assert.Equal(1, h.Count("select count(*) from gtAkce where Id_Obchuzka = 3 and Typ = 3 and Id_KontrolniBod = 1 and Stav = 2 and Id_Osoba = 1"));
                // The zero-length Gate-to-Yard window has already closed, so Yard is marked Stav 3
                // and a Typ 6 action is added for it.
                Assert.Equal(1, h.Count("select count(*) from gtAkce where Id_Obchuzka = 3 and Typ = 3 and Id_KontrolniBod = 2 and Stav = 3"));
                Assert.Equal(1, h.Count("select count(*) from gtAkce where Id_Obchuzka = 3 and Typ = 6 and Id_KontrolniBod = 2"));
                Assert.True(Harness.Wait(() => h.Count("select count(*) from gtAkce where Id_Obchuzka = 3 and Id_KontrolniBod = 3 and MinCas is not null") == 1));
                // Tour 1 moves to Stav 1 with a Typ 1 action, and tour 2, already past its
                // Zacatek, moves to Stav 2 with a Typ 7 action in Stav 3.
                Assert.Equal(1, h.Count("select Stav from gtObchuzka where IdObchuzka = 1"));
                Assert.Equal(1, h.Count("select count(*) from gtAkce where Id_Obchuzka = 1 and Typ = 1 and Stav = 2"));
                Assert.Equal(2, h.Count("select Stav from gtObchuzka where IdObchuzka = 2"));
                Assert.Equal(1, h.Count("select count(*) from gtAkce where Id_Obchuzka = 2 and Typ = 7 and Stav = 3"));
            }
        }

        /// <summary>
        /// SitoveModuly holds rows only for system 1 module 0 and system 2 module 5. Only those
        /// rows receive Konfigurace, and controller 3's module 0 is logged as missing.
        /// </summary>
        [Fact]
        public void DeviceConfigurationIsSavedForTheModulesInTheDatabase()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddController(3);
                h.Devices.AddMiniPlusReader(5);
                XmlElement third = h.Config.CreateElement("APS400Controller");
                third.SetAttribute("HWAddress", "3");
                third.SetAttribute("LineID", "1");
                h.Config.SelectSingleNode("/configuration/Devices").AppendChild(third);
                h.Scalar("insert into SitoveModuly (HW_RidiciModul, HWSitovyModul) values (1, 0)");
                h.Scalar("insert into SitoveModuly (HW_RidiciModul, HWSitovyModul) values (2, 5)");
                h.Start();

                // Firmware 5.30, serial number 100001 (reversed), licence bytes FF FF, 1000 cards.
                Assert.True(Harness.Wait(() => h.Scalar("select Konfigurace from SitoveModuly where HW_RidiciModul = 1") != null));
                Assert.Equal("00051E00A1860100FFFFE80300", Hex(h.Scalar("select Konfigurace from SitoveModuly where HW_RidiciModul = 1")));
                Assert.True(Harness.Wait(() => h.Scalar("select Konfigurace from SitoveModuly where HW_RidiciModul = 2") != null));
                // Firmware 5.10, hardware type 53, serial number 0x00400005.
                Assert.StartsWith("01050A3500400005", Hex(h.Scalar("select Konfigurace from SitoveModuly where HW_RidiciModul = 2")));
                Assert.True(h.WaitLog("Connected module (SystemId = 3, HWAddress = 0) was not found in the database."));
                // System 1 module 0 has its row, so no not-found message may name it.
                Assert.False(h.Logged("(SystemId = 1, HWAddress = 0) was not found"));
            }
        }

        [Fact]
        public void RepeatedIllegalCardsRaiseTheAlarmEventAndTheStatusFlags()
        {
            // A new temporary folder keeps the status file free of earlier runs.
            string status = Path.Combine(Harness.NewTempFolder(), "SystemStatus.txt");
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                // Period 1 makes the status file get rewritten quickly. The presence file name is
                // removed, so this test configures only the system status file.
                h.Attribute("/configuration/TxtStatusExport", "Period", "1");
                h.Config.SelectSingleNode("/configuration/TxtStatusExport/SystemStatusFileName").InnerText = status;
                h.Remove("/configuration/TxtStatusExport/PresenceStatusFileName");
                h.Scalar("insert into SitoveModuly (HW_RidiciModul, HWSitovyModul) values (1, 3)");
                h.Start();
                Assert.True(h.WaitDevices());

                // IllegalAccessAttempts = 3: invalid (2) and unknown (3) cards count alike, the
                // fourth within the minute raises event 250.
                h.Devices.Command("card 1 3 2 00000000000000D1");
                h.Devices.Command("card 1 3 3 00000000000000D1");
                h.Devices.Command("card 1 3 2 00000000000000D1");
                // After three archived attempts and half a second more, there must be no event 250
                // yet: three attempts alone do not raise the alarm.
                Assert.True(Harness.Wait(() => h.Count("select count(*) from Archiv") == 3));
                Thread.Sleep(500);
                Assert.Equal(0, h.Count("select count(*) from Archiv where KodUdalosti = 250"));
                h.Devices.Command("card 1 3 3 00000000000000D1");

                // The alarm is archived once, under the module and card of the attempts.
                Assert.True(Harness.Wait(() => h.Count("select count(*) from Archiv where KodUdalosti = 250") == 1));
                Assert.Equal(1, h.Count("select count(*) from Archiv where KodUdalosti = 250 and HWRidiciModul = 1 and HWSitovyModul = 3 and KodKarty = '00000000000000D1'"));
                // The status file must then show 1 for both the 999998 entry and the module's
                // 010302 entry.
                Assert.True(Harness.Wait(() => Harness.ReadText(status).Contains("999998;1") && Harness.ReadText(status).Contains("010302;1")));
            }
        }

        [Fact]
        public void HeartbeatAndVersionsAreWritten()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                // Taking start one second before Start leaves a margin when the heartbeat's Znacka
                // is compared with it.
                DateTime start = DateTime.Now.AddSeconds(-1);
                h.Start();

                Assert.True(Harness.Wait(() => h.Scalar("select Hodnota from Promenne where Nazev = 'APSServerDBVersion'") != null));
                // APSServerDBVersion is read as a number, and APSServerVersion's Popis must equal
                // the server's Version text.
                Assert.Equal(41, h.Count("select Hodnota from Promenne where Nazev = 'APSServerDBVersion'"));
                Assert.Equal(APS400.Server.APS400Server.Version.ToString(), h.Scalar("select Popis from Promenne where Nazev = 'APSServerVersion'"));
                Assert.True((DateTime)h.Scalar("select Znacka from APSServer") > start);
            }
        }

        [Fact]
        public void EventsLeftWhenTheDatabaseIsDownAreWrittenToTheLostEventsFile()
        {
            // The first 16 hex digits of a new Guid, uppercased, give a card code unique to this
            // run. The dated lost-events file may also hold lines from other runs.
            string card = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
            // The file lives under the data folder's Log Files, named with today's date in
            // yyyyMMdd form.
            string lost = Path.Combine(Harness.DataFolder, "Log Files", "lost.events." + DateTime.Now.ToString("yyyyMMdd") + ".csv");
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                // Saving the device configuration waits for the database on the line's thread: let
                // it finish first.
                Assert.True(h.WaitLog("(SystemId = 1, HWAddress = 0) was not found in the database."));
                Assert.True(h.WaitLog("(SystemId = 2, HWAddress = 5) was not found in the database."));
                // With SQL stopped, the card event cannot be stored. Waiting for the device's type
                // 01 frame shows that the server polled and took the event before it is closed.
                h.Sql.Stop();
                h.Devices.Command("card 1 3 1 " + card);
                Assert.NotNull(h.Devices.WaitForReceived(l => l.StartsWith("TX addr=01 type=01"), 10000));
                Thread.Sleep(500);
                // The server is closed here and h.Server is cleared, so the file can be checked
                // once the harness has been disposed.
                h.Server.Close();
                h.Server = null;
            }
            Assert.True(File.Exists(lost));
            // Lost lines are semicolon-separated and end with the device, module, event, card and
            // reason fields, here 1;3;1;card;0.
            Assert.Contains(";1;3;1;" + card + ";0", File.ReadAllText(lost));
            // A lost line reads back as its event; one cut off before its last field does not.
            string line = Array.Find(File.ReadAllLines(lost), l => l.Contains(card));
            APS400.DeviceInterface.Event read;
            Assert.True(APS400.DeviceInterface.Event.TryParse(line, out read));
            Assert.Equal(card, read.CardString);
            // Cutting the line at its last semicolon drops the reason field, and TryParse must
            // then reject it.
            Assert.False(APS400.DeviceInterface.Event.TryParse(line.Substring(0, line.LastIndexOf(';')), out read));
        }

        /// <summary>
        /// Casts the scalar to byte[] and formats it as uppercase hex with BitConverter's dashes
        /// removed; for example, bytes 0x00 and 0x05 give "0005".
        /// </summary>
        private static string Hex(object bytes)
        {
            return BitConverter.ToString((byte[])bytes).Replace("-", string.Empty);
        }
    }
}
