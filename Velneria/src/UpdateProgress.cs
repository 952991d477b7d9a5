namespace Velneria;

/// <summary>
/// One progress frame during a self-update: state, file, done, total, speed, version and an optional eta.
/// </summary>
public record UpdateProgress(string State, string File, long Done, long Total,
    double Speed, string Version, double Eta = 0);
