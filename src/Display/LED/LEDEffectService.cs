using System;
using System.Collections.Generic;
using Display.ProfileCoreLogic;
using Mediators.LedRendering;
using QuavaVex.SimSportsDevices;
using ServicesAndManagers;

namespace Display.LED
{
    public class LEDEffectService : SingletonMonoBehaviour<LEDEffectService>
    {
        private static readonly List<Action> effectUpdatedActions = new List<Action>();

        public static void AddEffectUpdatedAction(Action action)
        {
            effectUpdatedActions.Add(action);
        }

        public static void OnEffectSetupChanged()
        {
            ActionUtil.RunActionList(effectUpdatedActions);
        }

        public LEDProfile BuildProfileFromCurrentSetup()
        {
            return new LEDProfile
            {
                serializablesSingle = new DefaultLEDSerializables { idleModeBrightness = LedMediatorMaster.IdleModeBrightness }
            };
        }

        public static void StopEffects(SimDeviceType deviceType)
        {
            // Nothing in this service starts an effect (the idle effects are LedMediatorMaster's
            // GameObjects), so there is nothing to stop for any device type.
        }
    }
}
