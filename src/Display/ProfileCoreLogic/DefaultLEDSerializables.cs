using System;

namespace Display.ProfileCoreLogic
{
    [Serializable]
    public class DefaultLEDSerializables
    {
        public float idleModeBrightness = 1f;

        public bool IsNull()
        {
            // NaN marks a block that holds no stored brightness.
            return float.IsNaN(idleModeBrightness);
        }
    }
}
