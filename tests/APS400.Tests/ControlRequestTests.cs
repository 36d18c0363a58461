using System;
using System.Collections.Generic;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Jobs 10, 11, 12 and 25: full data upload, booking upload, person access and release, and
    /// the control requests (PozadavkyServeru) that start them.
    /// </summary>
    public class ControlRequestTests
    {
        /// <summary>
        /// Card 00000000001234AB as the devices get it, least significant byte first.
        /// </summary>
        private const string Card = "AB34120000000000";

        [Fact]
        public void FullUploadSendsGroupsHolidaysPlansAndCardsToTheDevices()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.AddDevicesRows();
                byte[] rights = new byte[64];
                rights[0] = 0x85;
                rights[1] = 0x02;
                h.Scalar("insert into PristSkupiny (HW_RidiciModul, Cislo, EZSKod, Prava) values (1, 3, 7, @p0)", rights);
                h.Scalar("insert into PristSkupiny (HW_RidiciModul, Cislo, EZSKod, Prava) values (2, 1, 0, @p0)", ReaderRights());
                h.Scalar("insert into Osoby (PIN, CardByte1, CardByte2) values ('1234', 17, 34)");
                h.Scalar("insert into Karty (ID_Osoba, Kod) values (1, '00000000001234AB')");
                h.Scalar("insert into Osoby_PristSkupiny (ID_Osoba, ID_PristSkupina) values (1, 1)");
                h.Scalar("insert into Osoby_PristSkupiny (ID_Osoba, ID_PristSkupina) values (1, 2)");
                h.Scalar("insert into Svatky (Den, Mesic) values (24, 12)");
                byte[] plan = new byte[64];
                plan[0] = 0x11;
                plan[63] = 0x3F;
                h.Scalar("insert into CasovePlany (Cislo, Definice) values (5, @p0)", plan);
                h.Start();
                h.Scalar("insert into PozadavkyServeru (Typ) values (2)");

                // Controller: group 3 (index 2, Usr 7, access/flag pairs), holiday slot 0, plan 5
                // (index 4), the card with its running index, group and PIN, then the card count.
                string planHex = "11" + new string('0', 124) + "3F";
                Assert.True(h.Received("RX addr=01 type=06 data=020705010200" + new string('0', 248)));
                Assert.True(h.Received("RX addr=01 type=0C data=00180C"));
                Assert.True(h.Received("RX addr=01 type=07 data=04" + planHex));
                Assert.True(h.Received("RX addr=01 type=00 data=0000" + Card + "0200D204"));
                Assert.True(h.Received("RX addr=01 type=12 data=02010000000000"));
                Assert.True(h.Received("RX addr=01 type=13 data=03"));
                // Reader 5 of system 2: holiday slot 1, plan 5, the card with full access, the end.
                Assert.True(h.Received("RX addr=05 type=0C data=01180C"));
                Assert.True(h.Received("RX addr=05 type=07 data=05" + planHex));
                Assert.True(h.Received("RX addr=05 type=03 data=0200" + Card + "FFD204"));
                Assert.True(h.Received("RX addr=05 type=54 data=010300"));
                Assert.True(h.Received("RX addr=05 type=54 data=04F100"));
                Assert.Equal(1, h.Count("select Stav from PozadavkyServeru"));

                // Started by the server's own call, with the card bytes upload switched on.
                h.Scalar("update Promenne set Hodnota = 1 where Nazev = 'CardBytesUpload'");
                h.Devices.ClearReceived();
                h.Server.UploadData(false);
                Assert.True(h.Received("RX addr=01 type=7F data=0102"));
                Assert.True(h.Received("RX addr=01 type=7E data=" + Card + "02D204"));
                Assert.True(h.Received("RX addr=01 type=86 data=" + Card + "FF11FF220000"));
                Assert.True(h.Received("RX addr=01 type=80 data=0102"));
                Assert.True(h.Received("RX addr=05 type=03 data=0200" + Card + "FFD204"));
            }
        }

        [Fact]
        public void BookedPersonsAreUploadedToTheReaderEveryMinute()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.AddDevicesRows();
                h.Scalar("insert into Osoby (PIN, Opravneni) values ('4321', 1)");
                h.Scalar("insert into Karty (ID_Osoba, Kod) values (1, '00000000000000B1')");
                h.Scalar("insert into boObjekty (Nazev, HW_RidiciModul, HW_SitovyModul) values ('Room', 2, 5)");
                List<string> slots = new List<string>();
                for (int i = 0; i < 48; i++)
                {
                    slots.Add(string.Format("S{0:00} = 1", i));
                }
                // Person 1 holds the room all day, today and tomorrow (the minute may cross midnight).
                foreach (DateTime day in new[] { DateTime.Today, DateTime.Today.AddDays(1) })
                {
                    h.Scalar("insert into boRezervace (Id_Objekt, Rok, Mesic, Den) values (1, @p0, @p1, @p2)", day.Year, day.Month, day.Day);
                }
                h.Scalar("update boRezervace set " + string.Join(", ", slots));
                h.Start();

                // The card with full access (FF) and its PIN, as the reader's first card.
                Assert.True(h.Received("RX addr=05 type=03 data=0200B100000000000000FFE110", 75000));
                Assert.True(h.Received("RX addr=05 type=54 data=010300"));
            }
        }

        [Fact]
        public void PersonAccessIsUpdatedAndCardsAndPersonsAreReleased()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.AddDevicesRows();
                h.Scalar("insert into PristSkupiny (HW_RidiciModul, Cislo, Prava) values (1, 3, @p0)", new byte[64]);
                h.Scalar("insert into PristSkupiny (HW_RidiciModul, Cislo, Prava) values (2, 1, @p0)", ReaderRights());
                // Persons 1-3 are in both groups, person 4 in the controller's group only.
                for (int i = 1; i <= 4; i++)
                {
                    h.Scalar("insert into Osoby (PIN) values ('1234')");
                    h.Scalar("insert into Karty (ID_Osoba, Kod) values (@p0, @p1)", i, "00000000000000A" + i);
                    h.Scalar("insert into Osoby_PristSkupiny (ID_Osoba, ID_PristSkupina) values (@p0, 1)", i);
                    if (i < 4)
                    {
                        h.Scalar("insert into Osoby_PristSkupiny (ID_Osoba, ID_PristSkupina) values (@p0, 2)", i);
                    }
                }
                h.Start();
                h.Scalar("insert into PozadavkyServeru (Typ, IDPolozka) values (4, 1)");
                h.Scalar("insert into PozadavkyServeru (Typ, IDPolozka) values (4, 4)");
                h.Scalar("insert into PozadavkyServeru (Typ, IDPolozka) values (5, 2)");
                h.Scalar("insert into PozadavkyServeru (Typ, IDPolozka) values (6, 3)");

                // Typ 4: person 1's card with its group (index 2) and PIN; on the reader with the
                // access of group 1 to reader 5.
                Assert.True(h.Received("RX addr=01 type=7E data=A10000000000000002D204"));
                Assert.NotNull(h.Devices.WaitForReceived(l => l.StartsWith("RX addr=05 type=7E data=A100000000000000FFD204"), 30000));
                // Person 4 has no access left on the readers: the card is removed there.
                Assert.True(h.Received("RX addr=01 type=7E data=A40000000000000002D204"));
                Assert.True(h.Received("RX addr=05 type=81 data=A400000000000000"));
                // Typ 5: card 2 released: unassigned, archived (event 5), removed from the devices.
                Assert.True(h.Received("RX addr=01 type=81 data=A200000000000000"));
                Assert.True(h.Received("RX addr=05 type=81 data=A200000000000000"));
                Assert.Null(h.Scalar("select ID_Osoba from Karty where IDKarta = 2"));
                Assert.Equal(1, h.Count("select count(*) from Archiv where ID_Osoba = 2 and ID_Karta = 2 and HWRidiciModul = 1 and HWSitovyModul = 252 and KodKarty = '00000000000000A2' and KodUdalosti = 5"));
                // Typ 6: person 3 released: cards unassigned, groups removed, archived (event 2).
                Assert.True(h.Received("RX addr=01 type=81 data=A300000000000000"));
                Assert.True(h.Received("RX addr=05 type=81 data=A300000000000000"));
                Assert.Null(h.Scalar("select ID_Osoba from Karty where IDKarta = 3"));
                Assert.Equal(0, h.Count("select count(*) from Osoby_PristSkupiny where ID_Osoba = 3"));
                Assert.Equal(1, h.Count("select count(*) from Archiv where ID_Osoba = 3 and HWRidiciModul = 1 and HWSitovyModul = 252 and KodKarty = '00000000000000A3' and KodUdalosti = 2"));
                Assert.Equal(1, h.Count("select ID_Osoba from Karty where IDKarta = 1"));
                Assert.Equal(4, h.Count("select count(*) from PozadavkyServeru where Stav = 1"));
            }
        }

        [Fact]
        public void DeviceCommandAndLicenceReloadRequestsReachTheDevices()
        {
            using (Harness h = new Harness())
            {
                h.Devices.AddController(1);
                h.Devices.AddMiniPlusReader(5);
                h.Start();
                Assert.True(h.Received("RX addr=01 type=89 data=0013"));
                h.Devices.ClearReceived();
                h.Scalar("insert into PozadavkyServeru (Typ, Data) values (1, @p0)", new byte[] { 0x01, 0x46, 0x01, 0x01 });
                h.Scalar("insert into PozadavkyServeru (Typ) values (7)");

                Assert.True(h.Received("RX addr=01 type=46 data=0101"));
                // Typ 7: the controller's firmware and licences are read again.
                Assert.True(h.Received("RX addr=01 type=75 data=0033"));
                Assert.True(h.Received("RX addr=01 type=89 data=0013"));
                Assert.Equal(2, h.Count("select count(*) from PozadavkyServeru where Stav = 1"));
            }
        }

        /// <summary>
        /// Group access for the readers of system 2: all access (0x7F, sent as FF) to reader 5.
        /// </summary>
        private static byte[] ReaderRights()
        {
            byte[] rights = new byte[64];
            rights[4] = 0x7F;
            return rights;
        }
    }
}
