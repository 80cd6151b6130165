namespace TaldaRix;

public sealed record EncoderProfile(string Name, string VideoArgs)
{
    /// <summary>{q} reçoit la qualité choisie: plus le nombre baisse, plus le fichier est lourd.</summary>
    public string ArgsFor(Quality q) =>
        VideoArgs.Replace("{q}", q switch { Quality.Basse => "30", Quality.Haute => "18", _ => "23" });
}
