/*
 * Sub-panel mediator that only exposes the idle menu button; all of its lifecycle overrides do
 * nothing.
 */
namespace Mediators.LED
{
    [System.Serializable]
    public class LedMediatorIdleMode : SubPanelMediatorBase
    {
        public ButtonHandler idleMenuButton;

        public override void Init() { }

        public override void GetSavedSettings() { }

        public override void OnSubPanelDisable() { }
    }
}
