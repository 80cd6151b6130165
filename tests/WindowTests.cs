/*
 * Builds the real forms: the main window must list a default entry and then each endpoint in each
 * device box, and the About dialog must close with OK through its accept button.
 */
using NAudio.Wave;
using Xunit;

namespace TaldaRix.Tests;

public class WindowTests
{
    /// <summary>
    /// Flattens the control tree recursively, placing each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public void MainWindowOpensWithTheDevicesListed()
    {
        var dir = TestEnv.Fresh();
        var fmt = new WaveFormat(48000, 16, 2);
        TestEnv.Endpoints(TestEnv.Wav(dir, "haut-parleurs.wav", fmt, 0f), TestEnv.Wav(dir, "micro.wav", fmt, 0f));
        AudioEngineSelfTest.Run();
        using var form = new MainForm();
        form.Show();
        var devices = All(form).OfType<ComboBox>().SelectMany(c => c.Items.OfType<AudioDevice>()).Select(d => d.Name);
        // The system sound box comes before the microphone box, in the order the grid adds them.
        Assert.Equal(new[] { "(par défaut)", "haut-parleurs.wav", "(par défaut)", "micro.wav" }, devices);
        Assert.Contains(All(form), c => c.Text == "Enregistrer");
    }

    [Fact]
    public void AboutOpensAndItsAcceptButtonClosesIt()
    {
        using var about = new AboutForm();
        // Clicking the accept button once shown ends the modal loop with its DialogResult.
        about.Shown += (_, _) => ((Button)about.AcceptButton).PerformClick();
        Assert.Equal(DialogResult.OK, about.ShowDialog());
        Assert.Contains(All(about), c => c.Text == "TaldaRix");
    }
}
