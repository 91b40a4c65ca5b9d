namespace SPlug.Desktop.Services;

/// <summary>
/// Short tones that tell the four plug events apart by ear: rising for on and connected, falling for
/// off and disconnected, two notes for a switch and three for a connection change.
/// </summary>
public static class AlertTones
{
    private static readonly Dictionary<PlugTone, (int Hz, int Ms)[]> Notes = new()
    {
        [PlugTone.On] = [(660, 90), (990, 120)],
        [PlugTone.Off] = [(990, 90), (660, 120)],
        [PlugTone.Connected] = [(523, 80), (659, 80), (784, 120)],
        [PlugTone.Disconnected] = [(784, 80), (523, 80), (392, 200)],
    };

    /// <summary>Returns at once: Console.Beep blocks for the whole tone, and the poll thread and the
    /// UI must not wait for it.</summary>
    public static void Play(PlugTone tone) => Task.Run(() =>
    {
        foreach (var (hz, ms) in Notes[tone])
            Console.Beep(hz, ms);
    });
}
