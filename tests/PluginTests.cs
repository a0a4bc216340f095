/*
 * Checks the plug-in's start-up work through Host.StartPlugin. The config file must be written
 * with defaults, descriptions and accepted values, and edited values must be read on the next
 * start. The suit texture Higgs.png must be moved from the higgs folder into a moresuits folder
 * only when no moresuits copy exists. Each test restores the files it changes in finally blocks,
 * because all tests share one process and one config path.
 */
using System.IO;
using Xunit;

namespace HiggsModel.Tests
{
    public class PluginTests
    {
        [Fact]
        public void SettingsAreWrittenWithDefaultsAndEditedValuesReadAtTheNextStart()
        {
            TestGame.Start();
            try
            {
                // Deleting the file makes the next start write it afresh with defaults.
                File.Delete(TestGame.ConfigPath);
                Host.StartPlugin();
                string cfg = File.ReadAllText(TestGame.ConfigPath);
                foreach (string line in new[]
                {
                    "SuitNames = Higgs", "FitTo = Arms", "ScaleMultiplier = 1", "HipsOffset = 0", "MaxSmoothness = 0.75",
                    "CompressTextures = True", "GenerateViewModel = False",
                    "## Extra scale on top of the automatic size.", "# Default value: 0.75", "# Acceptable values: Arms, Legs",
                })
                {
                    Assert.Contains(line, cfg);
                }

                // Three edits are read by one restart: a list containing a comma, a non-integer
                // scale and a FitTo choice outside the accepted values.
                File.WriteAllText(TestGame.ConfigPath, cfg.Replace("SuitNames = Higgs", "SuitNames = Higgs, Mk2")
                    .Replace("ScaleMultiplier = 1", "ScaleMultiplier = 1.5").Replace("FitTo = Arms", "FitTo = Sideways"));
                Host.StartPlugin();
                Assert.Equal("Higgs, Mk2", Plugin.SuitNames.Value);
                Assert.Equal(1.5f, Plugin.ScaleMultiplier.Value);
                Assert.Equal("Arms", Plugin.FitTo.Value); // neither Arms nor Legs
            }
            finally
            {
                // Removing the edited file and restarting again leaves defaults for later tests.
                File.Delete(TestGame.ConfigPath);
                Host.StartPlugin();
            }
        }

        [Fact]
        public void SuitTextureIsMovedIntoAMoreSuitsFolder()
        {
            TestGame.Start();
            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string shipped = Path.Combine(dir, "higgs", "Higgs.png"), placed = Path.Combine(dir, "moresuits", "Higgs.png");
            // Takes the texture from wherever it currently is, so it can be put back into
            // moresuits afterwards.
            byte[] png = File.ReadAllBytes(File.Exists(placed) ? placed : shipped);
            try
            {
                File.Delete(placed);
                // The only copy now sits in the higgs folder, which is the case that triggers the
                // move.
                File.WriteAllBytes(shipped, png);
                Assert.Contains("Moved Higgs.png into", TestGame.Capture(() => Host.StartPlugin()));
                Assert.True(File.Exists(placed));
                Assert.False(File.Exists(shipped));

                // One already in a moresuits folder leaves every copy where it is.
                File.WriteAllBytes(shipped, png);
                // No log line naming the texture shows the start left both copies alone.
                Assert.DoesNotContain("Higgs.png", TestGame.Capture(() => Host.StartPlugin()));
                Assert.True(File.Exists(placed) && File.Exists(shipped));

                // With neither copy present, the start only warns.
                File.Delete(placed);
                File.Delete(shipped);
                Assert.Contains("[Warning:Higgs Model] Higgs.png (the suit texture for More Suits) is missing",
                    TestGame.Capture(() => Host.StartPlugin()));
            }
            finally
            {
                // Leaves the texture in moresuits, where a move puts it.
                File.WriteAllBytes(placed, png);
            }
        }
    }
}
