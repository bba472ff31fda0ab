/*
 * Presence timing rules: the developer notice becomes due 10 clock units after the first Ready
 * since the last Loading, and NearbyNotice fires once within a distance of 3.
 */
namespace PhasePosePlayback;

internal sealed class PresenceRules
{
    double _readySince = double.NaN;
    public bool DeveloperShown { get; private set; }

    public void Loading() => _readySince = double.NaN;
    public void Ready(double now)
    {
        if (double.IsNaN(_readySince)) _readySince = now;
    }
    public bool DeveloperDue(double now, bool present, bool isDeveloper) =>
        !DeveloperShown && !isDeveloper && present && !double.IsNaN(_readySince) && now - _readySince >= 10;
    public void MarkDeveloperShown() => DeveloperShown = true;
    public static bool IsDeveloper(string username) =>
        string.Equals(username?.Trim(), CreatorNotice.Username, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Example: "1|2.3" passes, while "2|2.3" and "1|x" fail, and null gives false through the
    /// null-conditional.
    /// </summary>
    public static bool Compatible(string value) =>
        value?.StartsWith("1|", StringComparison.Ordinal) == true && Version.TryParse(value[2..], out _);
}

internal sealed class NearbyNotice
{
    bool _announced;
    public bool Due(double now, float distance) => distance <= 3 && !_announced;
    public void Shown(double now) => _announced = true;
}
