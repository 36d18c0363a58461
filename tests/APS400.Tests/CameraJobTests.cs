using System;
using Xunit;

namespace APS400.Tests
{
    /// <summary>
    /// Job 20 (and control request Typ 3 of job 25): camera snapshots on matching events, camera
    /// configuration reload.
    /// </summary>
    public class CameraJobTests
    {
        [Fact]
        public void MatchingEventStoresASnapshotAndReloadedRulesApply()
        {
            CameraStandIn.Camera camera = new CameraStandIn.Camera("cam", "secret");
            int port = camera.Start(0);
            try
            {
                using (Harness h = new Harness())
                {
                    h.Devices.AddController(1);
                    h.Devices.AddMiniPlusReader(5);
                    // Camera 1 (Priznaky 0x02) takes a picture on request, camera 2 shoots
                    // continuously and gives the picture nearest the event.
                    string url = "http://127.0.0.1:" + port + "/snapshot.jpg";
                    h.Scalar("insert into Kamera (Nazev, OdkazObrazek, Jmeno, Heslo, Priznaky) values ('Door', @p0, 'cam', 'secret', 2)", url);
                    h.Scalar("insert into Kamera (Nazev, OdkazObrazek, Jmeno, Heslo, Priznaky) values ('Hall', @p0, 'cam', 'secret', 0)", url);
                    // Both rules name controller 1, module 3 and event code 1, so a single card
                    // event must yield a picture for each rule.
                    h.Scalar("insert into KameraPravidlo (Nazev, Id_Kamera, HW_RidiciModul, HW_SitovyModul, KodUdalosti) values ('Entry', 1, 1, 3, 1)");
                    h.Scalar("insert into KameraPravidlo (Nazev, Id_Kamera, HW_RidiciModul, HW_SitovyModul, KodUdalosti) values ('Hall entry', 2, 1, 3, 1)");
                    h.Start();
                    Assert.True(h.WaitDevices());
                    h.Devices.Command("card 1 3 1 00000000001234AB");

                    Assert.True(Harness.Wait(() => h.Count("select count(*) from Obrazek where Id_KameraPravidlo = 1") == 1));
                    Assert.True(Harness.Wait(() => h.Count("select count(*) from Obrazek where Id_KameraPravidlo = 2") == 1));
                    object eventId = h.Scalar("select IDArchiv from Archiv where KodUdalosti = 1");
                    // The event ID is read from Archiv, so both pictures must refer to the one
                    // archived event with code 1.
                    Assert.Equal(2, h.Count("select count(*) from Obrazek where Id_Udalost = @p0", eventId));
                    byte[] jpeg = (byte[])h.Scalar("select Data from Obrazek where Id_KameraPravidlo = 1");
                    // FF D8 is the start-of-image marker that opens every JPEG, so the stored Data
                    // is a picture rather than empty or text.
                    Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { jpeg[0], jpeg[1] });

                    // A rule added later applies once a control request (Typ 3) reloads the rules.
                    h.Scalar("insert into KameraPravidlo (Nazev, Id_Kamera, HW_RidiciModul, HW_SitovyModul, KodUdalosti) values ('Exit', 1, 1, 4, 2)");
                    h.Scalar("insert into PozadavkyServeru (Typ) values (3)");
                    // Waiting for this log line keeps the next card event from arriving before the
                    // reloaded rule is in force.
                    Assert.True(h.WaitLog("Rule added - Exit"));
                    h.Devices.Command("card 1 4 2 00000000001234AB");
                    Assert.True(Harness.Wait(() => h.Count("select count(*) from Obrazek where Id_KameraPravidlo = 3") == 1));
                }
            }
            finally
            {
                camera.Stop();
            }
        }
    }
}
