/*
 * Caches whether the update server can be reached. The first read of IsConnectedToInternet runs
 * one blocking check, using double-checked locking so that concurrent first callers check only
 * once. Later reads return the cached result until CheckInternetConnectionState is called again.
 */
using System;
using System.Net.Http;
using QuavaVex.Services.SoftwareUpdate;

namespace ServicesAndManagers
{
    public static class InternetConnectionService
    {
        /// <summary>
        /// The two-second timeout bounds how long a first read can block.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        private static readonly object CheckLock = new object();
        private static volatile bool _checked;
        private static volatile bool _isConnectedToInternet;

        public static bool IsConnectedToInternet
        {
            get
            {
                if (!_checked)
                {
                    lock (CheckLock)
                    {
                        if (!_checked)
                        {
                            CheckInternetConnectionState();
                        }
                    }
                }
                return _isConnectedToInternet;
            }
        }

        public static void CheckInternetConnectionState()
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, SoftwareUpdateService.DOWNLOAD_URL_BASE))
                using (Client.Send(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    _isConnectedToInternet = true;
                }
            }
            catch (Exception)
            {
                _isConnectedToInternet = false;
            }
            // Set after the result, so a reader that sees _checked also sees the outcome.
            _checked = true;
        }
    }
}
