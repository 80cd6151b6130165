/*
 * Entry point: sets WinForms rendering, runs the audio self-test, then shows the main window.
 */
namespace TaldaRix;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        AudioEngineSelfTest.Run();
        Application.Run(new MainForm());
    }
}
