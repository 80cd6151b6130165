using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace TaldaRix;

// Localisation, téléchargement et vérification de FFmpeg.
//
// FFmpeg n'est jamais téléchargé sans accord : si le binaire manque, on le
// dit clairement et l'on propose à l'utilisateur de le télécharger depuis
// gyan.dev (build « essentials »).
//
// L'adresse de l'archive est codée en dur, son empreinte SHA-256 est
// vérifiée, et l'extraction ne prélève nommément que bin/ffmpeg.exe.
public static class FFmpegTools
{
    private const string ZipUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";

    // Cherche ffmpeg.exe : d'abord à côté de l'exécutable, puis dans le PATH,
    // enfin dans le dossier des outils de l'application.
    public static string? FindExisting()
    {
        var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe") };
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(';'))
        {
            try
            {
                // Quotes are stripped because PATH entries may be quoted. An entry that
                // Path.Combine rejects is skipped and does not abort the search.
                var d = dir.Trim().Trim('"');
                if (d.Length > 0) candidates.Add(Path.Combine(d, "ffmpeg.exe"));
            }
            catch { }
        }
        // The tools folder comes last, so a copy next to the program or on PATH wins over a
        // downloaded one.
        candidates.Add(Path.Combine(AppPaths.Tools, "ffmpeg.exe"));
        foreach (var c in candidates) try { if (File.Exists(c)) return c; } catch { }
        return null;
    }

    // Résout FFmpeg avant l'enregistrement : binaire local ou consentement à
    // télécharger. Le téléchargement se fait hors du thread appelant.
    public static Task<string> EnsureAsync(IProgress<string> progress, Func<bool> askDownload, CancellationToken ct)
    {
        // Le choix se fait sur le thread appelant ; le téléchargement et l'essai
        // du binaire partent ensuite en arrière-plan.
        var found = FindExisting();
        if (found == null)
        {
            // The consent prompt runs on the caller's thread (typically the UI thread), before any
            // background work starts. A refusal throws at once, without a Task.
            if (!askDownload()) throw new InvalidOperationException(
                "FFmpeg est requis pour enregistrer. Placez ffmpeg.exe à côté de l'application ou acceptez le téléchargement.");
        }
        return Task.Run(() => EnsureCoreAsync(found, progress, ct), ct);
    }

    // Les échecs de téléchargement, d'installation ou d'archive remontent en
    // InvalidOperationException.
    private static async Task<string> EnsureCoreAsync(string? path, IProgress<string> progress, CancellationToken ct)
    {
        if (path == null)
        {
            try { path = await DownloadAsync(progress, ct).ConfigureAwait(false); }
            catch (HttpRequestException ex) { throw new InvalidOperationException("Téléchargement de FFmpeg impossible : " + ex.Message, ex); }
            catch (IOException ex) { throw new InvalidOperationException("Installation de FFmpeg impossible : " + ex.Message, ex); }
            catch (InvalidDataException ex) { throw new InvalidOperationException("Archive FFmpeg invalide : " + ex.Message, ex); }
        }
        // Test de fonctionnement : un binaire présent mais cassé (téléchargement
        // tronqué, DLL manquante) donnerait un échec opaque plus tard.
        var (code, txt) = await RunAsync(path, "-hide_banner -version", ct).ConfigureAwait(false);
        if (code != 0)
        {
            txt = txt.Trim();
            // The message keeps at most the first 300 characters of FFmpeg's output, so a long log
            // does not flood the error text.
            throw new InvalidOperationException($"FFmpeg ne démarre pas (code {code}) : " + txt[..Math.Min(300, txt.Length)]);
        }
        return path;
    }

    private static async Task<string> DownloadAsync(IProgress<string> progress, CancellationToken ct)
    {
        var dir = AppPaths.Tools;
        // Fichiers temporaires puis déplacement final.
        var zip = Path.Combine(dir, "ffmpeg-download.zip.part");
        var exe = Path.Combine(dir, "ffmpeg.exe");
        var tmp = exe + ".tmp";
        try
        {
            // The timeout is disabled because a large archive can take longer than the default 100
            // seconds; cancellation goes only through ct.
            using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            using (var resp = await http.GetAsync(ZipUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // A missing Content-Length gives 0, which switches the report to megabytes alone
                // and avoids dividing by zero.
                var total = resp.Content.Headers.ContentLength ?? 0;
                long done = 0;
                // Starting one second in the past makes the first chunk report progress at once;
                // after that, reports come at most every 250 ms.
                var last = Environment.TickCount64 - 1000;
                using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using (var dst = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                        done += n;
                        if (Environment.TickCount64 - last >= 250)
                        {
                            last = Environment.TickCount64;
                            progress.Report(total > 0
                                ? $"Téléchargement de FFmpeg : {done * 100 / total} % ({done >> 20} Mo)"
                                : $"Téléchargement de FFmpeg : {done >> 20} Mo");
                        }
                    }
                }
            }
            progress.Report("Vérification de FFmpeg…");
            // Le fichier .sha256 commence par l'empreinte ; on la compare à ce
            // que l'on vient de télécharger.
            var sha = await http.GetStringAsync(ZipUrl + ".sha256", ct).ConfigureAwait(false);
            // Splitting on any whitespace keeps only the first token, which also drops any file
            // name after the hash. An empty file gives "", which never matches a 64-character hex
            // digest.
            var expected = sha.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            string actual;
            using (var zipStream = File.OpenRead(zip))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(zipStream, ct).ConfigureAwait(false));
            // The hex digest is compared ignoring case because ToHexString produces uppercase
            // while the published sum may be lowercase.
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Somme SHA-256 de FFmpeg incorrecte : le fichier téléchargé est corrompu ou altéré.");
            progress.Report("Extraction de FFmpeg…");
            using (var zf = ZipFile.OpenRead(zip))
            {
                // Only the entry whose path ends in /bin/ffmpeg.exe is extracted; every other
                // entry of the archive stays untouched.
                var entry = zf.Entries.FirstOrDefault(e => e.FullName.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("ffmpeg.exe introuvable dans l'archive téléchargée.");
                entry.ExtractToFile(tmp, overwrite: true);
            }
            // Extracting to .tmp and then moving means a failed extraction never leaves a
            // half-written ffmpeg.exe where FindExisting would pick it up.
            File.Move(tmp, exe, overwrite: true);
            return exe;
        }
        finally
        {
            // Runs on success and failure alike, so no .part archive or .tmp binary is left in the
            // tools folder.
            try { File.Delete(zip); } catch { }
            try { File.Delete(tmp); } catch { }
        }
    }

    // stdin fermé, stdout+stderr lus à part (sinon blocage au remplissage du
    // tampon), tué avec l'arbre de processus si on annule.
    public static async Task<(int, string)> RunAsync(string ffmpeg, string args, CancellationToken ct)
    {
        using var p = new Process
        {
            StartInfo = new ProcessStartInfo(ffmpeg, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8, StandardOutputEncoding = System.Text.Encoding.UTF8,
            },
        };
        p.Start();
        p.StandardInput.Close();
        // Both streams start reading before the wait; if neither pipe were drained, a chatty
        // FFmpeg would fill the buffer and never exit.
        var err = p.StandardError.ReadToEndAsync();
        var outp = p.StandardOutput.ReadToEndAsync();
        try { await p.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw; }
        return (p.ExitCode, await err.ConfigureAwait(false) + await outp.ConfigureAwait(false));
    }

    // Encodeurs matériels testés en essayant réellement un encode minuscule
    // vers la sortie nulle — jamais deviné sur la seule liste -encoders,
    // qui annonce des codecs que la machine ne sait pas faire tourner.
    public static async Task<EncoderProfile> DetectEncoderAsync(string ffmpeg, CancellationToken ct)
    {
        EncoderProfile[] candidates =
        {
            new("NVENC", "-c:v h264_nvenc -preset p4 -rc vbr -cq {q} -b:v 0 -pix_fmt yuv420p"),
            new("QuickSync", "-c:v h264_qsv -preset veryfast -global_quality {q} -pix_fmt nv12"),
            new("AMF", "-c:v h264_amf -quality speed -rc cqp -qp_i {q} -qp_p {q} -pix_fmt nv12"),
        };
        foreach (var p in candidates)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                var (code, _) = await RunAsync(ffmpeg,
                    "-hide_banner -loglevel error -f lavfi -i color=c=black:s=640x360:r=30:d=1 " +
                    "-frames:v 10 " + p.ArgsFor(Quality.Normale) + " -f null -", cts.Token).ConfigureAwait(false);
                if (code == 0) return p;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (System.ComponentModel.Win32Exception) { break; }
        }
        // Used when no hardware encoder completes the test encode, with the same {q} placeholder
        // as the hardware profiles.
        return new EncoderProfile("libx264", "-c:v libx264 -preset veryfast -crf {q} -pix_fmt yuv420p");
    }
}
