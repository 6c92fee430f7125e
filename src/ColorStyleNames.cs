/// <summary>
/// Holds color style names used as keys, such as CalibrationBarHandler's colors.
/// </summary>
public static class ColorStyleNames
{
    public const string PRIMARYBACKGROUND = "PrimaryBackground";
}
