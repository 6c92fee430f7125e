/// <summary>
/// Converts between raw values and the 0–1 range, and back again. For example, 5 in 0..10
/// normalizes to 0.5, and GetRawValue(0.5, 0, 10) returns 5.
/// </summary>
public static class NormalizationUtil
{
    public static float GetNormalizedValue(float value, float min, float max, bool clamp = false, bool invert = false)
    {
        // When min equals max, float division gives Infinity or NaN rather than throwing. Clamping
        // runs before inversion, so a clamped inverted result also stays within 0–1.
        float result = (value - min) / (max - min);
        if (clamp)
        {
            result = result < 0f ? 0f : result > 1f ? 1f : result;
        }
        return invert ? 1f - result : result;
    }

    public static float GetRawValue(float normalized, float min, float max)
    {
        return min + normalized * (max - min);
    }
}
