/*
 * Names pedal capabilities; as a plain int enum its values follow declaration order, starting at
 * zero.
 */
namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    public enum PedalFeatureType
    {
        AnalogValuesExtended,
        PedalPosition,
        CalibrationModes,
        CalibrationModeManual,
        CalibrationModeAutomatic,
        CalibrationInProgressState
    }
}
