/*
 * Owns the shared LED profile manager and creates it lazily with a single profile whose id is
 * Default. On its first Update it selects the manager's default profile, which notifies the
 * registered listeners once.
 */
using Display.LED;
using Display.ProfileCoreLogic;
using UnityEngine;

namespace Display.Profile
{
    public class ProfileManagerHandler : MonoBehaviour
    {
        private static LEDProfileManager led;

        private bool defaultProfileLoaded;

        public static LEDProfileManager LED
        {
            get
            {
                if (led == null)
                {
                    led = new LEDProfileManager();
                    // setCurrent is false, so no listener runs when the manager is created; the
                    // first notification comes from Update.
                    led.UpdateOrAddProfile(new LEDProfile { id = "Default", serializablesSingle = new DefaultLEDSerializables() }, false);
                }

                return led;
            }
        }

        private void Update()
        {
            // Runs after every Start, so the profile-change actions registered there see the load.
            if (defaultProfileLoaded)
            {
                return;
            }

            defaultProfileLoaded = true;
            // DefaultProfileIndex is 0 unless SetDefaultProfileToCurrent has changed it, and index
            // 0 holds the Default profile added first.
            LED.SetCurrentProfile(LED.DefaultProfileIndex);
        }
    }
}
