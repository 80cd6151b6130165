/*
 * Builds a fixed-size About dialog in which a top-down flow panel stacks the application name, the
 * version from Application.ProductVersion, an author line, a clickable site link, a one-line
 * description and an OK button. The form sizes itself around that panel. Clicking the link opens
 * the address through the shell, and OK closes the dialog with DialogResult.OK. Once the native
 * window exists, its handle is passed to NativeMethods.ExcludeFromCapture.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace TaldaRix;

/// <summary>Petite fenêtre À propos : identité de l'application et lien vers le site.</summary>
public sealed class AboutForm : Form
{
    const string SiteUrl = "https://www.recorder.example";

    public AboutForm()
    {
        Text = "À propos";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = SystemColors.Control;
        Font = new Font("Segoe UI", 9.75f);
        // Font scaling combined with GrowAndShrink lets the form take the size of its auto-sized
        // panel, so no fixed client size is needed.
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var site = new LinkLabel { Text = SiteUrl, AutoSize = true };
        // UseShellExecute = true makes the shell open the address in the default handler; without
        // it, Process.Start would try to run the URL as an executable file.
        site.LinkClicked += (_, _) =>
            Process.Start(new ProcessStartInfo(SiteUrl) { UseShellExecute = true });

        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            BackColor = ColorTranslator.FromHtml("#0078D7"),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 0),
        };
        // A flat button still draws a border by default, and a size of zero leaves only the blue
        // fill.
        ok.FlatAppearance.BorderSize = 0;
        // Enter triggers this button, and its DialogResult closes the form when it is shown
        // modally.
        AcceptButton = ok;

        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16),
        };
        panel.Controls.AddRange(new Control[]
        {
            new Label
            {
                Text = "TaldaRix",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                AutoSize = true,
            },
            new Label { Text = "Version " + Application.ProductVersion, AutoSize = true },
            new Label { Text = "Auteur : Jean Morel / recorder.example", AutoSize = true },
            site,
            new Label { Text = "Enregistrement d'écran et audio vers MP4 (FFmpeg).", AutoSize = true },
            ok,
        });
        Controls.Add(panel);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Handle is only backed by a real window once the base creation has run, so the call comes
        // after it.
        NativeMethods.ExcludeFromCapture(Handle);
    }
}
