/*
 * Tags camera renderers so they can be switched on or off in groups.
 */
namespace Display.LED
{
    public enum CameraRendererCameraIdentifier
    {
        Pedals,
        Wheelbase,
        SteeringWheel
    }
}
