namespace EquivalentExchange.Core
{
    /// Time to burn one stack unit - item weight times a per-weight rate, floored
    /// so the lightest item still takes the configured minimum.
    public static class ExtractTime
    {
        public static float ForUnit(float unitWeight, float secondsPerWeight, float minSeconds)
        {
            // NaN and negative inputs act as 0 here, because NaN > 0 is false.
            float minimum = minSeconds > 0f ? minSeconds : 0f;
            float weight = unitWeight > 0f ? unitWeight : 0f;
            float rate = secondsPerWeight > 0f ? secondsPerWeight : 0f;
            float seconds = weight * rate;

            // For example, weight 2 at 1.5 s gives 3 s. With a 5 s minimum, it returns 5 s.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= minimum)
                return minimum;

            return seconds;
        }
    }
}
