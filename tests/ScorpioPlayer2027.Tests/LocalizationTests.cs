using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

public class LocalizationTests
{
    [Fact]
    public void ReswInTheInstallFolderWinsThenLocalizationUIThenTheKeyItself()
    {
        // The install folder of an unpackaged process is the output folder: Strings/en is the
        // last tag of every candidate chain, so a file there is always read.
        var dir = Path.Combine(AppPaths.InstalledLocation, "Strings", "en");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "Resources.resw"),
            "<root><data name=\"ScorpioPlayer2027_OpenFolder\"><value>  Ordner öffnen </value></data>" +
            "<data name=\"ScorpioPlayer2027_Chapters\"><value></value></data></root>");
        ReswLocalizer.Reset();
        try
        {
            Assert.Equal("Ordner öffnen", "ScorpioPlayer2027_OpenFolder".Translate());
            Assert.Equal("Ordner öffnen", LocalizationUI.ScorpioPlayer2027_OpenFolder.Translate());
            // An empty value in the file does not count: the built-in text is used.
            Assert.Equal("Chapters", "ScorpioPlayer2027_Chapters".Translate());
            Assert.Equal("Audio track", LocalizationUI.ScorpioPlayer2027_AudioTrack.Translate());
            Assert.Equal("no.such.key", "no.such.key".Translate());
            Assert.Equal("Shown", new Translatable { Key = "no.such.key", DisplayName = "Shown" }.Translate());
        }
        finally
        {
            Directory.Delete(Path.Combine(AppPaths.InstalledLocation, "Strings"), true);
            ReswLocalizer.Reset();
        }
    }
}
