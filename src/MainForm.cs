/*
 * Builds the recording window from saved settings and runs one Recorder at a time. The constructor
 * fills the controls from AppSettings. The record button copies the controls back, normalizes and
 * saves the settings, then starts a Recorder, which is stored in _recorder only once FFmpeg is
 * running. While _recorder is set, the gain and mute controls write straight to its audio engine
 * and a timer shows its peak level. Stopping clears _recorder before waiting for FFmpeg on a
 * worker thread, and closing the window stops any recording still held.
 */
namespace TaldaRix;

/// <summary>Fenêtre principale : zone, choix audio et vidéo, enregistrement.</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Loaded once when the form is built; StartAsync writes the chosen values back into this same
    /// instance before saving it.
    /// </summary>
    readonly AppSettings _s = AppSettings.Load();
    /// <summary>
    /// Zone position may be negative, size is at least 16 pixels and frame rate runs from 1 to 120.
    /// </summary>
    readonly NumericUpDown _x = Num(-32768, 32767), _y = Num(-32768, 32767), _w = Num(16, 32768), _h = Num(16, 32768), _fps = Num(1, 120);
    readonly ComboBox _quality = List(), _audio = List(), _sysDev = List(), _micDev = List();
    /// <summary>
    /// Both sliders run from 0 to 200 and are read as percent, so the engine gets gains from 0 to
    /// 2.
    /// </summary>
    readonly TrackBar _sysGain = Gain(), _micGain = Gain();
    readonly TextBox _folder = new() { Width = 300 };
    readonly CheckBox _countdown = new() { Text = "Compte à rebours", AutoSize = true };
    readonly CheckBox _mute = new() { Text = "Muet", AutoSize = true };
    readonly ProgressBar _vu = new() { Maximum = 100, Width = 300 };
    readonly Button _record = new() { Text = "Enregistrer", AutoSize = true };
    readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(420, 0) };
    /// <summary>
    /// Drives the level meter 20 times a second while a recording runs.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    /// <summary>
    /// Non-null only between a successful StartAsync and StopAsync. The record button, the live
    /// gain and mute handlers and OnFormClosing all branch on it.
    /// </summary>
    Recorder? _recorder;

    public MainForm()
    {
        Text = "TaldaRix";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedSingle;

        _x.Value = _s.X; _y.Value = _s.Y; _w.Value = _s.Width; _h.Value = _s.Height; _fps.Value = _s.Fps;
        Choices(_quality, Enum.GetValues(typeof(Quality)), _s.Quality);
        Choices(_audio, Enum.GetValues(typeof(AudioMode)), _s.Audio);
        Devices(_sysDev, AudioEngine.ListDevices(false), _s.SystemDeviceId);
        Devices(_micDev, AudioEngine.ListDevices(true), _s.MicDeviceId);
        // Stored gains are fractions, so 1.5 becomes slider position 150.
        _sysGain.Value = (int)Math.Round(_s.SystemGain * 100);
        _micGain.Value = (int)Math.Round(_s.MicGain * 100);
        _folder.Text = _s.OutputFolder;
        _countdown.Checked = _s.Countdown;

        // Gains et sourdine en direct sur l'enregistrement en cours.
        _sysGain.ValueChanged += (_, _) => { if (_recorder?.Engine is { } e) e.SystemGain = _sysGain.Value / 100f; };
        // With no recording running the change is ignored here; StartAsync reads the slider again
        // for the next recording.
        _micGain.ValueChanged += (_, _) => { if (_recorder?.Engine is { } e) e.MicGain = _micGain.Value / 100f; };
        _mute.CheckedChanged += (_, _) => { if (_recorder?.Engine is { } e) e.Muted = _mute.Checked; };
        // The peak is read and cleared on each tick, so the meter shows the loudest sample of the
        // last 50 ms. It is capped at 1 to stay within Maximum 100: a peak of 0.73 shows 73, 1.4
        // shows 100, and no engine shows 0.
        _timer.Tick += (_, _) => _vu.Value = (int)(Math.Min(1f, _recorder?.Engine?.ReadPeakAndReset() ?? 0f) * 100);
        // The button is disabled for the whole of each await, so a second click cannot start or
        // stop twice.
        _record.Click += async (_, _) => { if (_recorder == null) await StartAsync(); else await StopAsync(); };
        var about = new Button { Text = "À propos…", AutoSize = true };
        about.Click += (_, _) => { using var f = new AboutForm(); f.ShowDialog(this); };

        // Labels fill column 0 and controls column 1, because Row always adds a pair.
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
        void Row(string label, Control c)
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(c);
        }
        Row("X", _x); Row("Y", _y); Row("Largeur", _w); Row("Hauteur", _h);
        Row("Images/s", _fps); Row("Qualité", _quality); Row("Audio", _audio);
        Row("Son système", _sysDev); Row("Gain système (%)", _sysGain);
        Row("Microphone", _micDev); Row("Gain micro (%)", _micGain);
        Row("Dossier de sortie", _folder); Row("", _countdown); Row("", _mute); Row("Niveau", _vu);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { _record, about });
        Row("", buttons);
        Row("", _status);
        Controls.Add(grid);
    }

    static NumericUpDown Num(int min, int max) => new() { Minimum = min, Maximum = max, Width = 100 };
    static ComboBox List() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    static TrackBar Gain() => new() { Maximum = 200, TickFrequency = 25, Width = 300 };

    static void Choices(ComboBox box, Array values, object selected)
    {
        foreach (var v in values) box.Items.Add(v);
        box.SelectedItem = selected;
    }

    // Périphérique par défaut (id null) en tête, puis ceux du système par nom.
    static void Devices(ComboBox box, IReadOnlyList<AudioDevice> list, string? id)
    {
        // Devices are shown by their Name property rather than ToString.
        box.DisplayMember = nameof(AudioDevice.Name);
        // The default entry carries a null id, so choosing it stores null in the settings.
        box.Items.Add(new AudioDevice(null!, "(par défaut)"));
        foreach (var d in list) box.Items.Add(d);
        // FindIndex gives -1 when the saved id is absent, which selects the default entry at 0. A
        // match at list index 1 selects item 2, because the default entry sits ahead of the list.
        box.SelectedIndex = Math.Max(0, list.ToList().FindIndex(d => d.Id == id) + 1);
    }

    async Task StartAsync()
    {
        _s.X = (int)_x.Value; _s.Y = (int)_y.Value; _s.Width = (int)_w.Value; _s.Height = (int)_h.Value;
        _s.Fps = (int)_fps.Value;
        // The casts rely on every list having a selection; Choices and Devices set one at
        // construction.
        _s.Quality = (Quality)_quality.SelectedItem!;
        _s.Audio = (AudioMode)_audio.SelectedItem!;
        _s.SystemDeviceId = ((AudioDevice)_sysDev.SelectedItem!).Id;
        _s.MicDeviceId = ((AudioDevice)_micDev.SelectedItem!).Id;
        _s.SystemGain = _sysGain.Value / 100f;
        _s.MicGain = _micGain.Value / 100f;
        _s.OutputFolder = _folder.Text;
        _s.Countdown = _countdown.Checked;
        // Settings are clamped before saving, so the file and the Recorder both see the repaired
        // values.
        _s.Normalize();
        // A failed save is reported but does not stop the recording from starting.
        try { _s.Save(); }
        catch (Exception ex) { MessageBox.Show(this, "Réglages non enregistrés : " + ex.Message, Text); }

        _record.Enabled = false;
        var recorder = new Recorder();
        try
        {
            // Progress posts status text back to the UI thread. The callback asks the user whether
            // FFmpeg may be downloaded and returns true only on Yes.
            await recorder.StartAsync(_s, _mute.Checked, new Progress<string>(t => _status.Text = t), () => MessageBox.Show(this,
                "FFmpeg est introuvable. Le télécharger depuis gyan.dev (build « essentials ») ?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            // Assigned only after StartAsync returns, so a failed start leaves the form idle with
            // its button still reading "Enregistrer".
            _recorder = recorder;
            _record.Text = "Arrêter";
            _timer.Start();
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        // Runs on success and on failure alike.
        _record.Enabled = true;
    }

    async Task StopAsync()
    {
        _record.Enabled = false;
        // The timer is stopped first so no tick reads the engine while it is being disposed.
        _timer.Stop();
        _vu.Value = 0;
        var recorder = _recorder!;
        // Cleared before the await so the live handlers and OnFormClosing no longer reach the
        // recorder being stopped.
        _recorder = null;
        // Stop blocks until FFmpeg exits, so it runs on the thread pool to keep the window
        // responsive; it returns the file path.
        try { _status.Text = "Enregistré : " + await Task.Run(recorder.Stop); }
        catch (Exception ex) { _status.Text = ex.Message; }
        _record.Text = "Enregistrer";
        _record.Enabled = true;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Fermer pendant l'enregistrement l'arrête proprement.
        try { _recorder?.Stop(); } catch { }
        // Any stop failure is swallowed above so the window still closes.
        base.OnFormClosing(e);
    }
}
