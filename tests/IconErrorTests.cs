/*
 * Runs the example as a separate dotnet process on a temporary copy of its build output, in which
 * one charge icon is deleted and another is overwritten with text. It then checks in the console
 * output that those two charges are reported and skipped, while the other three still print.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuaveTro.Tests
{
    public class IconErrorTests
    {
        [Fact]
        public void ChargeWithAMissingOrUnreadableIconIsSkippedWhileTheOthersRegister()
        {
            // AppContext.BaseDirectory is the test project's build folder, and three levels up is
            // the tests project itself. The example's output is looked for at the same relative
            // path under ../example, so both projects must be built with the same configuration
            // and target.
            string testsFolder = Path.Combine(AppContext.BaseDirectory, "../../..");
            string exampleOutput = Path.Combine(testsFolder, "../example", Path.GetRelativePath(testsFolder, AppContext.BaseDirectory));
            // The broken icons are made in a temporary copy, so the example's own output is left
            // unchanged.
            string copy = Directory.CreateTempSubdirectory().FullName;

            foreach (string file in Directory.GetFiles(exampleOutput, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(exampleOutput, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            string icons = Path.Combine(copy, "Assets", "Icons");
            File.Delete(Path.Combine(icons, "WispCharge.png"));
            // The text is 12 bytes long, below LoadTexture's 24-byte minimum, so it yields null
            // instead of a texture, while the deleted file exercises the not-found path.
            File.WriteAllText(Path.Combine(icons, "FuelCharge.png"), "not an image");

            Process example = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(copy, "Example.dll") }) { RedirectStandardOutput = true });
            // Standard output is read to the end before WaitForExit, so the child cannot stall on
            // a full output pipe.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            Directory.Delete(copy, true);

            Assert.Contains("ICON FILE NOT FOUND: " + Path.Combine(icons, "WispCharge.png"), output);
            Assert.Contains("WispCharge registration skipped: icon unavailable.", output);
            Assert.Contains("Failed to load icon: " + Path.Combine(icons, "FuelCharge.png"), output);
            Assert.Contains("FuelCharge registration skipped: icon unavailable.", output);
            // ShowCharges prints "Name:" only for items in ItemManager, so a missing line shows
            // that the charge was never registered.
            Assert.DoesNotContain("Wisp Charge:", output);
            Assert.DoesNotContain("Fuel Charge:", output);
            Assert.Contains("Resin Charge:", output);
            Assert.Contains("Surtling Charge:", output);
            Assert.Contains("Guck Charge:", output);
        }
    }
}
