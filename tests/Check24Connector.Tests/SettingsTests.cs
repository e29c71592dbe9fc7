using Check24Connector.C24Settings;
using Xunit;
using y42Tools;

namespace Check24Connector.Tests
{
    public class SettingsTests : DatenbankTest
    {
        [Fact]
        public void RegelnDerEinstellungen()
        {
            // Zugangsdaten werden codiert gespeichert und kommen unverändert zurück
            Settings.Check24FTPPwd = "geheim";
            Assert.Equal("geheim", Settings.Check24FTPPwd);
            Assert.NotEqual("geheim", Option.LeseOption(Settings.ModulKennungOptionen + ".Auth.check24", "pwd", ""));

            // CHECK24-Host und -Port fallen auf ihre Standards zurück
            Assert.Equal("partnerftp.testsieger.de", Settings.Check24FTPHost);
            Assert.Equal(44021, Settings.Check24FTPPort);

            Settings.HaendlerVerzeichnis = "feeds\\c24";
            Assert.Equal("/feeds/c24", Settings.HaendlerVerzeichnis);

            // Eine unbekannte Empfängergruppe fällt auf "ad" zurück
            Settings.EmpfaengerBenachrichtigungen = 999;
            Assert.Equal(new Gruppe("ad").Id, Settings.EmpfaengerBenachrichtigungen);

            Settings.TimerExportArtikel = 0;
            Assert.Equal(1, Settings.TimerExportArtikel);
        }
    }
}
