/*
 * Sub-panel mediator that maps a normalized 0–1 brightness onto rawRangeMin..rawRangeMax. For
 * example, 0.5 gives 0.5 with the default range, or 60 with a range of 10..110.
 */
namespace Mediators.LED
{
    [System.Serializable]
    public class LedMediatorBrightness : SubPanelMediatorBase
    {
        public float rawRangeMin = 0f;
        public float rawRangeMax = 1f;

        public override void Init() { }

        public override void GetSavedSettings() { }

        public override void OnSubPanelDisable() { }

        public float CalculateBrightnessValue(float normalized)
        {
            return NormalizationUtil.GetRawValue(normalized, rawRangeMin, rawRangeMax);
        }
    }
}
