/*
 * Holds LED profiles in a list keyed by id, tracks which one is current, and runs every registered
 * profile-change action whenever a profile is set as current. Adding a profile whose id already
 * exists replaces it at the same index, so the current and default indices keep pointing at the
 * same slot. The default index only changes by copying the current one.
 */
using System;
using System.Collections.Generic;
using Display.LED;

namespace Display.ProfileCoreLogic
{
    public class LEDProfileManager
    {
        private readonly List<LEDProfile> profiles = new List<LEDProfile>();
        private readonly List<Action> profileChangeActions = new List<Action>();
        /// <summary>
        /// Starts at 0, which is the first profile added.
        /// </summary>
        private int currentProfileIndex;

        public int DefaultProfileIndex { get; private set; }

        public void AddProfileChangeAction(Action action)
        {
            profileChangeActions.Add(action);
        }

        public void UpdateOrAddProfile(LEDProfile profile, bool setCurrent)
        {
            // Ids are matched by exact, case-sensitive string equality.
            int index = profiles.FindIndex(p => p.id == profile.id);
            if (index >= 0)
            {
                profiles[index] = profile;
            }
            else
            {
                profiles.Add(profile);
                index = profiles.Count - 1;
            }

            if (setCurrent)
            {
                SetCurrentProfile(index);
            }
        }

        /// <summary>
        /// The index is stored as given; GetCurrentProfile indexes the list with it, so it must lie
        /// in 0..Count-1 by the time that is called.
        /// </summary>
        public void SetCurrentProfile(int index)
        {
            currentProfileIndex = index;
            // The actions run on every call, even when the index did not change.
            ActionUtil.RunActionList(profileChangeActions);
        }

        public void SetDefaultProfileToCurrent()
        {
            DefaultProfileIndex = currentProfileIndex;
        }

        public LEDProfile GetCurrentProfile()
        {
            return profiles[currentProfileIndex];
        }
    }
}
