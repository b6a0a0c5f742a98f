/*
 * Checks the Lite/Pro licensing gate in a simulated Inventor window. With no key entered, the
 * status bar shows Lite. Each Pro feature gate prompts the user and returns false when the prompt
 * is cancelled. License.Activate refuses malformed IET1 keys without writing a license file. The
 * License page of the settings form, opened from the status bar, shows the Lite state and the
 * machine id. Dialogs are answered by the User helper, which records the text of each prompt in
 * Said.
 */
using System.Text;
using System.Text.RegularExpressions;
using InvExport;

namespace InvExport.Tests;

public class LicenseTests
{
    /// <summary>
    /// Encodes bytes as unpadded base64url ('+' becomes '-', '/' becomes '_', trailing '='
    /// dropped), the encoding the key parts below are built with.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// A stored key would sit in license.json beside the settings file, so checking that this file
    /// is absent shows a refused key left nothing on disk.
    /// </summary>
    static string LicenseFile => Path.Combine(Path.GetDirectoryName(Settings.SettingsFile)!, "license.json");

    [Fact]
    public void Lite_IsShownInTheStatusBar_AndEveryProGateAsksAndRefusesWhenCancelled()
    {
        var form = TestEnv.Window(TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam")));
        Assert.False(License.IsPro);
        Assert.Equal("No license key entered.", License.Current.Note);
        Assert.Equal("Lite — enter key / upgrade", Priv.Get<ToolStripStatusLabel>(form, "_stLicense").Text);

        // User.Cancel answers every dialog, so each gate below sees its upgrade prompt refused.
        using var user = new User(User.Cancel);
        foreach (var f in new[] { Feature.BatchPdf, Feature.IPart, Feature.ManyFiles })
            Assert.False(License.Require(form, f));
        // Three gates give three recorded prompts, in the order they were asked.
        Assert.Equal(3, user.Said.Count);
        Assert.Contains("Exporting PDF for several rows at once is a Pro feature", user.Said[0]);
        Assert.Contains("Working with iPart members is a Pro feature", user.Said[1]);
        Assert.Contains("Lite exports up to 10 files at a time", user.Said[2]);
        Assert.False(License.IsPro);
        form.Close();
    }

    [Fact]
    public void Activate_RefusesAnIet1KeyWithAWrongSignatureOrMissingParts_AndStaysLite()
    {
        TestEnv.Init();
        // The payload is well-formed JSON encoded like a real key part, so only the 64-byte third
        // part can make the first attempt fail.
        var payload = B64(Encoding.UTF8.GetBytes("{\"id\":\"t-1\",\"e\":\"test@example.com\",\"p\":\"pro\",\"i\":1700000000}"));
        var garbage = B64(Enumerable.Range(1, 64).Select(i => (byte)i).ToArray());

        var (ok, msg) = License.Activate("IET1." + payload + "." + garbage);
        Assert.False(ok);                   // Mono has no ECDsa, so the "not genuine" message can't be checked here

        (ok, msg) = License.Activate("IET1." + payload);
        // With only two dot-separated parts the key fails its shape check and gets the generic
        // message rather than a signature one.
        Assert.False(ok);
        Assert.Equal("This is not a valid license key.", msg);

        Assert.False(License.IsPro);
        Assert.False(File.Exists(LicenseFile));
    }

    [Fact]
    public void LicensePage_OpenedFromTheStatusBar_ShowsLiteItsNoteAndTheMachineId()
    {
        var form = TestEnv.Window(TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam")));
        string[] labels = [];
        string machine = "";
        bool deactivate = true;
        // Any other form is cancelled; the settings form is read only once its License page is
        // visible, and is then cancelled too.
        using var user = new User(f =>
        {
            if (f is not SettingsForm sf) return User.Cancel(f);
            var page = Priv.Get<List<Panel>>(sf, "_pages")[SettingsForm.LicensePageIndex];
            if (!page.Visible) return false;                                         // not on the License page yet
            labels = User.Controls(page).OfType<Label>().Select(l => l.Text).ToArray();
            machine = User.Controls(page).OfType<TextBox>().Single(t => t.ReadOnly).Text;
            deactivate = User.Controls(page).OfType<Button>().Single(b => b.Text == "Deactivate").Enabled;
            return User.Cancel(f);
        });

        Priv.Get<ToolStripStatusLabel>(form, "_stLicense").PerformClick();

        Assert.Contains("Lite", labels);
        Assert.Contains(License.Current.Note, labels);
        Assert.Equal(License.MachineId, machine);
        // The machine id is four groups of four uppercase hex digits joined by hyphens.
        Assert.Matches(new Regex("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$"), machine);
        Assert.False(deactivate);                                                    // nothing to deactivate in Lite
        form.Close();
    }
}
