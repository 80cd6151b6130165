namespace TaldaRix;

/// <summary>Périphérique audio simple (id WASAPI stable + nom affichable).</summary>
public sealed record AudioDevice(string Id, string Name);
