using QuavaVex.Services.SoftwareUpdate;
using UnityEngine;

namespace ServicesAndManagers
{
    public class SoftwareUpdateManager : MonoBehaviour
    {
        public static bool SoftwareUpdateServiceInitialized { get; set; }

        private void Start()
        {
            // Touching the service runs its static constructor here, on the main thread, after
            // every Awake has set the DebugManager flags it reads.
            SoftwareUpdateService.GetCurrentSoftwareVersion();
        }
    }
}
