/*
 * Checks for newer releases of the desktop application and of device firmware, and flashes
 * firmware either over USB DFU or through a CAN host. The static constructor logs system details,
 * works out all local folders, starts a first check as a coroutine and schedules repeats on a
 * timer. Each check rebuilds the newest-firmware and supported-range tables, asks connected
 * devices to re-evaluate, then compares the application's own version and build number. A firmware
 * update locks the UI with EnableFirmwareUpdateMode and fetches a .bin into the download folder.
 * It then waits for the device to reappear in bootloader mode and writes the file as one memory
 * segment; DisableFirmwareUpdateMode releases the lock on the exit paths. When offline, files
 * shipped with the installer or cached in the download folder are used in place of the server
 * copies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Threading;
using System.Threading.Tasks;
using QuavaVex;
using QuavaVex.MenuHandling.DialogBoxes;
using QuavaVex.Services.DAO;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.SimSportsDevices.Devices.BootloaderDevices;
using QuavaVex.SimSportsDevices.Manager;
using DeviceProgramming.Memory;
using LibUsbDfu;
using LibUsbDotNet;
using Microsoft.Win32;
using MyBox;
using Race_Hub_Scripts.SimSportsDevices;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Race_Hub_Scripts.Utils;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace QuavaVex.Services.SoftwareUpdate {
    public static partial class SoftwareUpdateService {
        /// <summary>
        /// Captured once in the static constructor and logged in round-trip format, so it marks
        /// when this class was first touched rather than when the process started.
        /// </summary>
        public static readonly DateTime AppStartTime;

        /// <summary>
        /// Raised with a null sender by OnSoftwareVersionChecked, only after CheckForSoftwareUpdate
        /// has set OnlineVersion and SoftwareUpdateState, so handlers can read both.
        /// </summary>
        public static event EventHandler                        EventHandlerSoftwareVersionChecked;

        /// <summary>
        /// Stays null until the first successful online check; GetOnlineVersionPresentableString
        /// dereferences it, so that method needs the check to have completed first.
        /// </summary>
        public static Version OnlineVersion { get; private set; }

        /// <summary>
        /// An environment variable of the same name overrides the default base. Every firmware and
        /// application URL below is built by appending a folder and file name, so the value has to
        /// end with a slash.
        /// </summary>
        public static readonly string DOWNLOAD_URL_BASE = Environment.GetEnvironmentVariable("DOWNLOAD_URL_BASE") ?? "https://downloads.vendor.example/";
        /// <summary>
        /// Used only by DownloadLatestFirmware for the older hex firmware files; it can also be
        /// overridden through its environment variable.
        /// </summary>
        private static readonly string LEGACY_DOWNLOAD_URL_BASE = Environment.GetEnvironmentVariable("LEGACY_DOWNLOAD_URL_BASE") ?? "https://updates.legacy.example/";
        /// <summary>
        /// Folder segments appended to DOWNLOAD_URL_BASE; DownloadFile picks the release or the dev
        /// application folder according to build type.
        /// </summary>
        public const string     FIRMWARE_URL_BASE      = "firmware/";
        public const string     RACEHUB_URL_BASE       = "racehub/";
        public const string     RACEHUB_URL_BASE_DEV   = "racehubdev/";
        /// <summary>
        /// Firmware files are named base + separator + key, plus separator + version for the remote
        /// copies, then ".bin". The key is the string EnumUtil.GetStringFromEnums builds from the
        /// device's firmware identifiers.
        /// </summary>
        private const string    FIRMWARE_NAME_BASE     = "Calvelin SimSports Firmware";
        private const string    FIRMWARE_NAME_SEPARATOR= " - ";

        /// <summary>
        /// Holds only the first three components of Application.version, so its Revision is unset.
        /// It stays null if the version string has fewer than three or more than four parts.
        /// </summary>
        private static readonly Version CurrentVersion;
        /// <summary>
        /// Per-user folder under roaming application data; the download folder and the cached
        /// update files live beneath it.
        /// </summary>
        private static readonly string WinUserDataPath  = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Calvelin SimSports\\RaceHub\\";
        private static readonly string InstallFolderPath;
        private static readonly string DownloadFolder;
        private static readonly string CommonDataPath;
        private static readonly string InstallerFirmwareFilesPath;

        /// <summary>
        /// Filled on every check from the downloaded address file, or from its cached copy.
        /// DownloadAndInstallNewestVersion uses it as the installer URL, and it is empty when
        /// neither source gave text.
        /// </summary>
        private static string _raceHubSoftwareDownloadUrl;
        /// <summary>
        /// Changelog text from the last check; an empty string when no copy could be obtained.
        /// </summary>
        public  static string _changelogCurrent;
        /// <summary>
        /// Set only when an installer download completes without error. Later calls to
        /// DownloadAndInstallNewestVersion then skip the download and report completion at once.
        /// </summary>
        private static bool             _hasDownloadedRaceHubUpdate;

        private static readonly DateTime IncludedPedalFwDate = new DateTime(2021, 8, 25);

        private static readonly string IncludedPedalFwPath;

        /// <summary>
        /// Unknown until the first successful online comparison, then OutDated, Beta or Official.
        /// </summary>
        public static UpdateState SoftwareUpdateState = UpdateState.Unknown;

        /// <summary>
        /// Maps a firmware-identifier key to the newest version published for it.
        /// GetNewestFirmwareVersions replaces the whole table on every check, so entries dropped
        /// from the server list disappear.
        /// </summary>
        private static Dictionary<string, Version> _firmwareVersionsNewest;

        private static readonly AutoResetEvent AutoEvent = new AutoResetEvent(false);
        /// <summary>
        /// Guard that keeps the startup call and the timer from running overlapping checks; it is
        /// set and cleared only inside CO_CheckForUpdatesToAppAndDevices.
        /// </summary>
        private static          bool           _isSearchingForUpdates;
        /// <summary>
        /// Makes the no-internet dialog appear only once during a run of failed checks; it is
        /// cleared after a check completes online.
        /// </summary>
        private static          bool           _internetConnectionCheckFailedOnce;

        /// <summary>
        /// Built-in minimum versions per firmware key, with no maximum.
        /// GetSupportedFirmwareVersions overwrites or adds entries from the downloaded list, so
        /// these values only apply when that list is unavailable or lacks a key.
        /// </summary>
        private static readonly Dictionary<string, SimSportsDeviceSupportedVersions> FirmwareVersionsSupported = new Dictionary<string, SimSportsDeviceSupportedVersions>
        {
                {EnumUtil.GetStringFromEnums(SimSportsDevices.SimDeviceType.SteeringWheel   ), new SimSportsDeviceSupportedVersions(new Version(1, 10, 11), null) },
                {EnumUtil.GetStringFromEnums(SimSportsDevices.SimDeviceType.Wheelbase       ), new SimSportsDeviceSupportedVersions(new Version(1, 17, 228), null)},
                {EnumUtil.GetStringFromEnums(SimSportsDevices.SimDeviceType.Pedal           ), new SimSportsDeviceSupportedVersions(new Version(2, 5, 2), null)},
                {EnumUtil.GetStringFromEnums(SimSportsDevices.SimDeviceType.SteeringWheel   , SimSportsDevices.SimDeviceType.Display, SimSportsDevices.SimDeviceClass.Invicta  ), new SimSportsDeviceSupportedVersions(new Version(1, 14, 124), null) },
                {EnumUtil.GetStringFromEnums(QuavaVex.SimSportsDevices.SimDeviceType.Pedal          , QuavaVex.SimSportsDevices.SimDeviceClass.Initium), new SimSportsDeviceSupportedVersions(new Version(1, 13, 12), null) },
                {EnumUtil.GetStringFromEnums(QuavaVex.SimSportsDevices.SimDeviceType.SteeringWheel  , QuavaVex.SimSportsDevices.SimDeviceClass.Initium), new SimSportsDeviceSupportedVersions(new Version(1, 9, 65), null) },
                {EnumUtil.GetStringFromEnums(QuavaVex.SimSportsDevices.SimDeviceType.Wheelbase      , QuavaVex.SimSportsDevices.SimDeviceClass.Initium), new SimSportsDeviceSupportedVersions(new Version(1, 9, 31), null) }
        };

        private const int MAX_FW_PAYLOAD = 48;

        private static int progressLast = 0;

        /// <summary>
        /// Runs once, on first use of the class, on whatever thread touches it first.
        /// </summary>
        static SoftwareUpdateService() {
            // Example: "1.4.2.1234" splits into four parts and gives CurrentVersion 1.4.2, while
            // CheckOnlineBuildNumber later reads the fourth part as the build number. A two-part
            // or five-part string leaves CurrentVersion null.
            var versionSplit = Application.version.Split('.').ToList();

            if (versionSplit.Count == 4 || versionSplit.Count == 3) {
                CurrentVersion = Version.Parse(versionSplit[0] + "." + versionSplit[1] + "." + versionSplit[2]);
            }
            else {
                ErrorInformer.AddErrorMessage("Version number is in a wrong format. Can't set current version.");
            }

            ErrorInformer.AddMessage("RaceHub version is " + Application.version);

            AppStartTime = DateTime.Now;
            ErrorInformer.AddMessage("Date is " + AppStartTime.ToString("O"));
            ErrorInformer.AddMessage($"OS: {Environment.OSVersion.VersionString} | 64-Bit: {Environment.Is64BitOperatingSystem}");

            // The registry reads are best effort: any exception is logged, and the lines for
            // values that could not be read are skipped below.
            string cpu         = string.Empty;
            string motherBoard = string.Empty;
            try {
                var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                cpu        = baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")?.GetValue("ProcessorNameString").ToString();
                motherBoard = baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS")?.GetValue("BaseBoardManufacturer").ToString();
                motherBoard += $"| {baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS")?.GetValue("BaseBoardProduct")}";
            }
            catch (Exception e) {
                ErrorInformer.AddException(e);
            }

            if (!cpu.IsNullOrEmpty()) ErrorInformer.AddMessage("CPU: " + cpu);
            ErrorInformer.AddMessage("GPU: " + UnityEngine.Device.SystemInfo.graphicsDeviceName);
            if (!motherBoard.IsNullOrEmpty()) ErrorInformer.AddMessage("Motherboard: " + motherBoard);
            // The reported value is divided by 1024 twice with integer division, so 16777216
            // becomes 16GB and any remainder is dropped.
            if (Win32Native.GetPhysicallyInstalledSystemMemory(out long ram)) {
                ErrorInformer.AddMessage($"RAM: {ram / 1024 / 1024}GB");
            }

            // Example: a data path of ...\A\B\App_Data gives the directory ...\A\B and its parent
            // ...\A\. The install folder is therefore one level above the folder that holds the
            // data folder, and all installer paths below hang off it.
            InstallFolderPath         = Directory.GetParent(Path.GetDirectoryName(Application.dataPath)).FullName + "\\";
            DownloadFolder            = WinUserDataPath + "Download\\";
            CommonDataPath            = InstallFolderPath + "Common Data\\";
            IncludedPedalFwPath       = InstallFolderPath + "Firmware Update Tools\\Firmware Files\\Premium Pedals\\SimSports_PP25.08.2021rF.hex";
            InstallerFirmwareFilesPath = InstallFolderPath + "Firmware Update Tools\\Firmware Files\\";

            // An empty table, so GetNewestFirmwareVersion and the firmware methods can query it
            // before the first check finishes; the argument only sets capacity.
            _firmwareVersionsNewest = new Dictionary<string, Version>(Enum.GetValues(typeof(SimSportsDevices.SimDeviceType)).Length);

            // The first check starts right away; the coroutine itself waits until the window has
            // focus.
            try {
                if (!_isSearchingForUpdates) {
                    CoroutineHandler.StartCoroutineExternal(CO_CheckForUpdatesToAppAndDevices());
                }
            }
            catch (Exception e) {
                ErrorInformer.AddException(e);
            }

            ServicesAndManagers.SoftwareUpdateManager.SoftwareUpdateServiceInitialized = true;

            // Release, release-candidate, reviewer, debugging and editor builds re-check every
            // hour. Every other build type counts as a test build and re-checks every minute.
            TimeSpan timerInterval;
            if (ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASE ||
                ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASECANDIDATE ||
                ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.REVIEWERRELEASE ||
                DebugManager.IsDebugging                                      ||
                DebugManager.IsEditor) {
                timerInterval = TimeSpan.FromHours(1);
            }
            else {
                ErrorInformer.AddMessage("Test build detected, changing update check interval to 1 minute.");
                timerInterval = TimeSpan.FromMinutes(1);
            }
            
            // The callback runs on a thread-pool thread, first after one interval and then every
            // interval. It starts no new coroutine while a check is still in progress.
            Timer updateCheckTimer = new Timer((e) => {
                if (!_isSearchingForUpdates) {
                    CoroutineHandler.StartCoroutineExternal(CO_CheckForUpdatesToAppAndDevices());
                }
            }, AutoEvent, timerInterval, timerInterval);
        
            // Disposing the timer on quit stops any further callbacks.
            ApplicationQuitManager.AddApplicationQuitAction(() => {
                updateCheckTimer.Dispose();
            });
        }

        public static DateTime GetIncluded_Pedal_FW_Date() {
            return IncludedPedalFwDate;
        }

        public static string GetIncluded_Pedal_FW_Path() {
            return IncludedPedalFwPath;
        }

        public static Version GetCurrentSoftwareVersion() {
            return CurrentVersion;
        }

        public static string GetWinUserDataPath() {
            return WinUserDataPath;
        }

        public static string GetCommonDataPath() {
            return CommonDataPath;
        }

        public static string GetInstallFolderPath() {
            return InstallFolderPath;
        }

        public static string GetDownloadFolder() {
            return DownloadFolder;
        }

        /// <summary>
        /// Returns null when no newest version is known for the key, for example before the first
        /// check or when neither the server list nor the installer list names it.
        /// </summary>
        public static Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions.IFirmwareVersion GetNewestFirmwareVersion(List<Enum> simDeviceTypes) {
            var key = EnumUtil.GetStringFromEnums(simDeviceTypes);
            if (!_firmwareVersionsNewest.ContainsKey(key)) {
                return null;
            }

            return new Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions.VersionBasedFirmwareVersion(_firmwareVersionsNewest[key]);
        }

        //get Racehub url
        private static string GetRacehubSoftwareUrl() {
            // Release and release-candidate builds read one address file and all other builds read
            // the test one. Offline, the copy saved in the download folder by the last online
            // check is used instead.
            using (WebClient client = new WebClient()) {
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                string downloadFile;
                string fileName = string.Empty;
                if (ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASE ||
                    ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASECANDIDATE) {
                    fileName = "racehubdownloadaddress.txt";
                }
                else {
                    fileName = "racehubdownloadaddressfortest.txt";
                }
                string filePath = DownloadFolder + fileName;
                if (!ServicesAndManagers.InternetConnectionService.IsConnectedToInternet) {
                    downloadFile = FileUtil.GetFileIfExists(filePath);
                }
                else {
                    downloadFile = DownloadFile(filePath, fileName, client);
                }

                // A null result from either source becomes an empty string, so callers never
                // receive null.
                return downloadFile.IsNullOrEmpty() ? string.Empty : downloadFile;
            }
        }
        //get the recent changelog
        private static string GetChangelog() {
            // Same fetch-or-cache pattern as GetRacehubSoftwareUrl, using the changelog file
            // names.
            using (WebClient client = new WebClient()) {
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                string downloadFile;
                string fileName = string.Empty;
                if (ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASE ||
                    ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASECANDIDATE) {
                    fileName = "currentchangelog.txt";
                }
                else {
                    fileName = "currentchangelogfortest.txt";
                }
                string filePath = DownloadFolder + fileName;
                if (!ServicesAndManagers.InternetConnectionService.IsConnectedToInternet) {
                    downloadFile = FileUtil.GetFileIfExists(filePath);
                }
                else {
                    downloadFile = DownloadFile(filePath, fileName, client);
                }

                return downloadFile.IsNullOrEmpty() ? string.Empty : downloadFile;
            }
        }

        /// <summary>
        /// The busy flag is set before yielding, so a timer tick during the focus wait is skipped.
        /// The finally clears it even when the check throws, for example when the online version
        /// text can't be parsed.
        /// </summary>
        private static System.Collections.IEnumerator CO_CheckForUpdatesToAppAndDevices() {
            if (_isSearchingForUpdates) yield break;

            _isSearchingForUpdates = true;
            if (!Application.isFocused) {
                yield return new WaitUntil(() => Application.isFocused);
            }

            
            try {
                CheckForUpdatesToAppAndDevices();
            }
            finally {
                _isSearchingForUpdates = false;
            }
        }

        /// <summary>
        /// The order matters. The newest and supported tables are rebuilt before connected devices
        /// re-evaluate their firmware state, and only then are the application version, installer
        /// address and changelog refreshed.
        /// </summary>
        private static void CheckForUpdatesToAppAndDevices() {
            // Offline, the dialog and log line appear only on the first failed check; later ticks
            // return silently until a check completes online.
            if (!ServicesAndManagers.InternetConnectionService.IsConnectedToInternet) {
                if (_internetConnectionCheckFailedOnce) return;
                DialogBoxHandler.SpawnConfirmationDialogAsync("Can't check for online updates", "Please verify that the PC is connected to the internet, and that your firewall isn't blocking RaceHub.");
                ErrorInformer.AddMessage("No internet when checking for updates");
                _internetConnectionCheckFailedOnce = true;
                return;
            }

            GetNewestFirmwareVersions();
            GetSupportedFirmwareVersions();
            
            foreach (var device in GlobalDeviceManager.ConnectedSimSportsDevices.Values) {
                device.CheckFirmwareVersionState();
            }
            ErrorInformer.AddMessage("Checked for firmware updates");
            CheckForSoftwareUpdate();
            _raceHubSoftwareDownloadUrl = GetRacehubSoftwareUrl();
            _changelogCurrent = GetChangelog();
            ErrorInformer.AddMessage("Checked for software updates");

            // Reached only when every step above returned normally, which lets the offline dialog
            // show again after a later failure.
            _internetConnectionCheckFailedOnce = false;
        }
        
        /// <summary>
        /// Always three components, so CurrentVersion 1.4.2 gives "Version 1.4.2"; CurrentVersion
        /// has to have been parsed by the static constructor.
        /// </summary>
        public static string GetCurrentVersionPresentableString(bool getFullString = false) {
            return "Version " + CurrentVersion.ToString(3);
        }

        public static string GetOnlineVersionPresentableString() {
            string versionString;
            if (Application.isEditor || Debug.isDebugBuild) {
                versionString = "Version " + OnlineVersion;
            }
            else {
                versionString = "Version " + OnlineVersion.ToString(3);
            }

            return versionString;
        }

        /// <summary>
        /// Every failing step logs and returns without raising the event, which leaves
        /// SoftwareUpdateState unchanged. The one exception is a parse failure of the version text,
        /// which is rethrown.
        /// </summary>
        public static void CheckForSoftwareUpdate() {
            if (!ServicesAndManagers.InternetConnectionService.IsConnectedToInternet) {
                return;
            }
            
            // The download folder is created on demand so the two downloads below have somewhere
            // to write.
            if (!Directory.Exists(DownloadFolder)) Directory.CreateDirectory(DownloadFolder);

            string savePathOnlineVersionFile = DownloadFolder + "onlineswversion.txt";
            string savePathOnlineBuildNumberFile = DownloadFolder + "currentbuildnumberfortest.txt";

            // The old version file is removed first, so a failed download can't leave a stale
            // value to be read below.
            try
            {
                if (File.Exists(savePathOnlineVersionFile)) {
                    File.Delete(savePathOnlineVersionFile);
                }
            }
            catch
            {
                ErrorInformer.AddMessageWithTrace("An Error Occured", Environment.StackTrace);
                return;
            }

            string filePathToReq = DOWNLOAD_URL_BASE;
            string onlineBuildNumberURLString = string.Empty;
            string onlineSWVersionURLString = string.Empty;
            // Release and release-candidate builds read the racehub folder and everything else the
            // racehubdev folder. The build number file comes from the same folder as the version
            // file.
            if (ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASE ||
                ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASECANDIDATE) {//Check for release version
                onlineSWVersionURLString = filePathToReq + "racehub/currentswversion.txt";
                onlineBuildNumberURLString = filePathToReq + "racehub/currentbuildnumber.txt";
            }
            else {//Check for dev version
                onlineSWVersionURLString = filePathToReq + "racehubdev/currentswversionfortest.txt";
                onlineBuildNumberURLString = filePathToReq + "racehubdev/currentbuildnumberfortest.txt";
            }
            try {
                var client = new WebClient();
                client.DownloadFile(onlineSWVersionURLString, savePathOnlineVersionFile);
                client.DownloadFile(onlineBuildNumberURLString, savePathOnlineBuildNumberFile);
            }
            catch {
                ErrorInformer.AddMessageWithTrace("Couldn't Connect to Update Service", Environment.StackTrace);
                return;
            }

            if (!File.Exists(savePathOnlineVersionFile) || !File.Exists(savePathOnlineBuildNumberFile)) {
                ErrorInformer.AddMessageWithTrace("An Error Occured", Environment.StackTrace);
                return;
            }

            var    onlineVersionString = File.ReadAllText(savePathOnlineVersionFile);
            string onlineBuildNumber   = File.ReadAllText(savePathOnlineBuildNumberFile);
            // Dashes are removed before numeric parsing, so "12-345" becomes "12345".
            onlineBuildNumber = onlineBuildNumber.Replace("-", string.Empty);

            try {
                OnlineVersion = Version.Parse(onlineVersionString);
            }
            catch (Exception e) {
                ErrorInformer.AddErrorMessage("Error while parsing online SW version: " + onlineVersionString);
                ErrorInformer.AddException(e);
                throw;
            }

            ErrorInformer.AddMessage($"Local version is : {CurrentVersion} Online version is: {OnlineVersion}");
            // Example: local 1.4.2 against online 1.5.0 gives OutDated, against 1.4.1 gives Beta,
            // and equal versions give Official.
            if (CurrentVersion < OnlineVersion) {
                ErrorInformer.AddMessage("Software Update Available");
                SoftwareUpdateState = UpdateState.OutDated;
            }
            else if (CurrentVersion > OnlineVersion) {
                SoftwareUpdateState = UpdateState.Beta;
                ErrorInformer.AddMessage("Software is Beta version");
            }
            else {
                SoftwareUpdateState = UpdateState.Official;
                ErrorInformer.AddMessage("Software is Current Release version");
            }

            // An equal or newer local version is still marked OutDated when the online build
            // number is larger, e.g. both at 1.4.2 with local build 1200 and online build 1234.
            if (SoftwareUpdateState != UpdateState.OutDated && CheckOnlineBuildNumber(onlineBuildNumber)) {
                SoftwareUpdateState = UpdateState.OutDated;
                ErrorInformer.AddMessage("Online build number is newer than local build number. Software update available.");
            }

            OnSoftwareVersionChecked();
        }

        /// <summary>
        /// Returns true only when both numbers parse and the local one is smaller; any parse error
        /// is logged and yields false.
        /// </summary>
        private static bool CheckOnlineBuildNumber(string onlineBuildNumberText) {
            try {
                var              onlineBuildNumber = long.Parse(onlineBuildNumberText);
                ErrorInformer.AddMessage("Online Build Number is: " + onlineBuildNumber);
                
                ErrorInformer.AddMessage("Application version is: " + Application.version);
                var appVersionSlit         = Application.version.Split(".");
                // Without a fourth version part the local build defaults to long.MaxValue, which
                // no online number can exceed. Three-part versions therefore never trigger a
                // build-number update.
                var applicationBuildNumber = long.MaxValue.ToString();
                if (appVersionSlit.Length == 4) {
                    applicationBuildNumber = appVersionSlit[3];
                }
                applicationBuildNumber = applicationBuildNumber.Replace("-", "");
                long applicationBuildNumberNumeric = long.Parse(applicationBuildNumber);
                
                ErrorInformer.AddMessage("Local Build Number is: " + applicationBuildNumberNumeric);
                
                return applicationBuildNumberNumeric < onlineBuildNumber;
            }
            catch (Exception e) {
                ErrorInformer.AddErrorWithTrace($"Couldn't parse online or local build number. Reason: {e}",Environment.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Raised on the thread running the check, and only when at least one handler is
        /// subscribed.
        /// </summary>
        private static void OnSoftwareVersionChecked() {
            EventHandlerSoftwareVersionChecked?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Downloads the installer asynchronously into the download folder, replacing any earlier
        /// file. Completion is only written to the console.
        /// </summary>
        private static void UpdateSoftware() {
            string savePath = DownloadFolder + "RaceHub Setup.msi";

            try
            {
                if (File.Exists(savePath))
                {
                    File.Delete(savePath);
                }
            }
            catch
            {
                Console.WriteLine("An Error Occured");
                return;
            }

            Console.WriteLine("Start Software Download");

            WebClient client = new WebClient();

            client.DownloadProgressChanged += (s, e) =>
            {
            };
            client.DownloadFileCompleted += (s, e) =>
            {
                Console.WriteLine("Software Download Complete");
            };
            client.DownloadFileAsync(new Uri("http://updates.legacy.example/lcd/UGTSetup.msi"), savePath);
        }

        /// <summary>
        /// Decides both the update state shown for a device's firmware and whether it may be
        /// flashed; Updateable starts false and only the two final branches set it.
        /// </summary>
        public static void CheckFirmwareVersionVsOnline(List<Enum> deviceTypes, Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions.VersionBasedFirmwareVersion firmwareVersion) {
            var key = EnumUtil.GetStringFromEnums(deviceTypes);
            firmwareVersion.Updateable = false;
            UpdateState updateStateSupported = CheckIfDeviceFirmwareIsSupported(deviceTypes, firmwareVersion);

            // Unknown means the key has no supported range. When no newest version is published,
            // or the firmware is above the supported maximum, the range verdict is shown and no
            // update is offered.
            if (updateStateSupported == UpdateState.Unknown || !_firmwareVersionsNewest.ContainsKey(key) || updateStateSupported == UpdateState.UnsupportedTooNew) {
                firmwareVersion.SetUpdateState(updateStateSupported);
                return;
            }

            UpdateState updateStateNewest = FirmwareVersionsSupported[key].CompareWithFirmwareVersion(_firmwareVersionsNewest[key]);

            // If the published newest firmware itself falls outside the supported range, flashing
            // it is withheld and the device keeps its own range verdict.
            if (updateStateNewest == UpdateState.UnsupportedTooNew || updateStateNewest == UpdateState.UnsupportedTooOld) {
                firmwareVersion.SetUpdateState(updateStateSupported);
                return;
            }

            // Example: supported from 2.5.2, device on 2.4.0 and newest 2.6.0 within range. The
            // state stays too old, but Updateable becomes true so an update can be offered.
            if (updateStateNewest == UpdateState.Official && updateStateSupported == UpdateState.UnsupportedTooOld) {
                firmwareVersion.SetUpdateState(updateStateSupported);
                firmwareVersion.Updateable = true;
                return;
            }
            
            // Remaining cases, with the device inside the supported range: its state comes from
            // comparing it with the newest version, and an update is allowed.
            firmwareVersion.CompareAndSetUpdateState(_firmwareVersionsNewest[key]);
            firmwareVersion.Updateable = true;
        }

        /// <summary>
        /// Returns Unknown for a key missing from the supported table; otherwise the range
        /// comparison in SimSportsDeviceSupportedVersions decides.
        /// </summary>
        public static UpdateState CheckIfDeviceFirmwareIsSupported(List<Enum> deviceTypes, Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions.VersionBasedFirmwareVersion deviceVersion) {
            var key = EnumUtil.GetStringFromEnums(deviceTypes);
            if (!FirmwareVersionsSupported.TryGetValue(key, out var versions)) {
                return UpdateState.Unknown;
            }

            return versions.CompareWithFirmwareVersion(deviceVersion);
        }

        /// <summary>
        /// Legacy hex firmware. The Display type uses the lcd folder and its own prefix, and every
        /// other type uses the ice folder, so fwType "AB" on a pedal gives SimSports_AB.hex. It
        /// returns the saved path, or an empty string on any failure, so callers test for emptiness
        /// instead of catching.
        /// </summary>
        public static string DownloadLatestFirmware(SimDeviceType deviceType, string fwType) {
            string fileName = "";
            string savePath = "";
            var    url      = LEGACY_DOWNLOAD_URL_BASE + "ice/";
            fileName = "SimSports_" + fwType + ".hex";
            savePath = DownloadFolder + fileName;
            if (deviceType == SimDeviceType.Display) {
                fileName = "UGTLCDV2-" + fwType + ".hex";
                savePath = DownloadFolder + fileName;
                url      = LEGACY_DOWNLOAD_URL_BASE + "lcd/";
            }

            try {
                if (File.Exists(savePath)) {
                    File.Delete(savePath);
                }
            }
            catch (Exception e) {
                ErrorInformer.AddException(e);
                return "";
            }

            try {
                var client = new WebClient();
                client.DownloadFile(url + fileName, savePath);
            }
            catch (Exception e) {
                ErrorInformer.AddErrorMessage(e.ToString());
                return "";
            }

            if (File.Exists(savePath)) return savePath;

            return "";
        }

        /// <summary>
        /// Fetches the newest .bin for a firmware key into DownloadFolder\Firmware\&lt;key&gt;\,
        /// under a name with no version, so GetFirmwareFileFromDisc can find it without knowing the
        /// version. It returns false when no newest version is known, and that also stops offline
        /// updates for keys missing from the installer list.
        /// </summary>
        public static bool DownloadLatestFirmwareSTM(string stringFromEnums) {
            if (!_firmwareVersionsNewest.ContainsKey(stringFromEnums)) {
                return false;
            }
            
            string fileName = "";
            string savePath = "";

            fileName = GetLocalFirmwareFileName(stringFromEnums);
            savePath = DownloadFolder + "Firmware\\" + stringFromEnums + "\\";
            if (!Directory.Exists(savePath)) {
                Directory.CreateDirectory(savePath);
            }
            savePath += fileName;

            // Offline, the installer's copy named with the newest version is copied over the local
            // file. For key Pedal with newest version 2.5.2 it reads "<base> - Pedal - 2.5.2.bin"
            // and writes "<base> - Pedal.bin".
            string newestInstallerFirmwareFileName = FIRMWARE_NAME_BASE + FIRMWARE_NAME_SEPARATOR + stringFromEnums + FIRMWARE_NAME_SEPARATOR + _firmwareVersionsNewest[stringFromEnums] + ".bin";
            if (!ServicesAndManagers.InternetConnectionService.IsConnectedToInternet) {
                try {
                    if (File.Exists(savePath)) {
                        File.Delete(savePath);
                    }
                    File.Copy(InstallerFirmwareFilesPath + newestInstallerFirmwareFileName, savePath);
                }
                catch (Exception e) {
                    ErrorInformer.AddMessage("Couldn't delete/copy the installers firmware file.");
                    ErrorInformer.AddException(e);
                    return false;
                }
                return true;
            }

            string url = DOWNLOAD_URL_BASE + FIRMWARE_URL_BASE;

            var remoteFileName = FIRMWARE_NAME_BASE + FIRMWARE_NAME_SEPARATOR + stringFromEnums + FIRMWARE_NAME_SEPARATOR + _firmwareVersionsNewest[stringFromEnums] + ".bin";
            url += remoteFileName;
            // Deleting first means a failed download can't leave an older firmware file behind to
            // be flashed later.
            try {
                if (File.Exists(savePath)) {
                    ErrorInformer.AddMessage("Found existing firmware file. Attempting delete");
                    File.Delete(savePath);
                }
            }
            catch (Exception e) {
                ErrorInformer.AddErrorMessage("Couldn't delete, or find, firmware file at path: " + savePath);
                ErrorInformer.AddException(e);
                return false;
            }

            try {
                var client = new WebClient();
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                ErrorInformer.AddMessage("Attempting to download file: " + url + " to path: " + savePath);
                client.DownloadFile(url, savePath);
            }
            catch (Exception e) {
                ErrorInformer.AddMessage("Couldn't download firmware file");
                ErrorInformer.AddException(e);
                return false;
            }

            // The final existence check turns a download that raised no error but wrote nothing
            // into a failure.
            if (!File.Exists(savePath)) return false;

            return true;
        }

        /// <summary>
        /// Both helpers build the same versionless name; the path helper has to stay in step with
        /// the folder DownloadLatestFirmwareSTM writes to.
        /// </summary>
        private static string GetLocalFirmwareFileName(string stringFromEnums) {
            return FIRMWARE_NAME_BASE + FIRMWARE_NAME_SEPARATOR + stringFromEnums + ".bin";
        }

        private static string GetLocalFirmwareFilePath(string stringFromEnums) {
            string fileName = FIRMWARE_NAME_BASE + FIRMWARE_NAME_SEPARATOR + stringFromEnums + ".bin";
            return DownloadFolder + "Firmware\\" + stringFromEnums + "\\" + fileName;
        }
        
        /// <summary>
        /// Locks the UI on the calling thread, then does the slow work on a background task.
        /// Failure paths release the lock through DisableFirmwareUpdateMode, either directly or
        /// inside the helpers called here.
        /// </summary>
        public static void UpdateSimSportsDeviceFirmware(SimSportsDevice device) {
            EnableFirmwareUpdateMode();
            Task.Run(() => {
                var identifier               = device.GetDeviceIdentifier();
                List<Enum> firmwareIdentifiers = device.GetFirmwareIdentifiers();
                if(!AcquireFirmware(firmwareIdentifiers, device.GetDeviceName(), out string stringFromEnums)) return;
                
                ErrorInformer.AddMessage("Firmware file downloaded - proceeding with update");
                
                // A device behind a CAN host is flashed only when that host has no other device in
                // bootloader mode, because the host tracks a single ConnectedCanBootloaderDevice.
                bool isDeviceOnCan = device.UsbConnectionType == SimDeviceUsbConnectionType.HiCan;
                if (isDeviceOnCan && ((Assets.Race_Hub_Scripts.SimSportsDevices.SimSportsWheelbase)((DeviceUsbCommunicatorHiCan)device.DeviceCommunicator).DeviceUsbCommunicatorCanHost.Device).ConnectedCanBootloaderDevice != null) {
                    ErrorInformer.AddErrorMessage("Can device host already has a device in bootloader mode. " + device.GetDeviceName() + " Can't be updated while this is the case");
                    DisableFirmwareUpdateMode();
                    return;
                }
                
                // After the bootloader request, the bootloader description is looked up by the
                // same firmware identifiers; null means none is known for them and the update is
                // abandoned.
                device.EnterBootloaderMode();
                var bootloaderDeviceInfo = GlobalDeviceManager.GetBootloaderDeviceInfo(firmwareIdentifiers);
                if (bootloaderDeviceInfo == null) {
                    ErrorInformer.AddErrorWithTrace("Unable to get bootloader device info for " + device.GetDeviceName() + " during update attempt");
                    DisableFirmwareUpdateMode();
                    return;
                }

                // CAN devices are then located through their host, while direct USB devices are
                // opened by their bootloader VID/PID.
                if (isDeviceOnCan) {
                    GetAndUpdateCanBootloaderDevice(bootloaderDeviceInfo, ((DeviceUsbCommunicatorHiCan)device.DeviceCommunicator).DeviceUsbCommunicatorCanHost, stringFromEnums);
                    return;
                }
                
                UpdateDeviceTypeInBootloaderMode(bootloaderDeviceInfo.BootloaderIds, identifier, stringFromEnums, bootloaderDeviceInfo.AddressFirmwareStart, device.GetDeviceName(), false);
            });
        }

        /// <summary>
        /// Polls the host's CAN list until a bootloader device with exactly the expected
        /// identifiers appears, or the first bootloader id's MaxWaitTimeMs passes. It sleeps 200 ms
        /// only while no bootloader device is present, so 10000 ms allows about 50 sleeps; a
        /// non-matching device is queried again at once.
        /// </summary>
        private static void GetAndUpdateCanBootloaderDevice(BootloaderDeviceInfo bootloaderDeviceInfo, DeviceUsbCommunicator canHostCommunicator, string stringFromEnums) {
            DateTime startTime = DateTime.UtcNow;
            TimeSpan maxTime = TimeSpan.FromMilliseconds(bootloaderDeviceInfo.BootloaderIds[0].MaxWaitTimeMs);

            Assets.Race_Hub_Scripts.SimSportsDevices.SimSportsWheelbase canHost = (Assets.Race_Hub_Scripts.SimSportsDevices.SimSportsWheelbase)canHostCommunicator.Device;
            bool foundBootloaderDeviceWithMatchingIdentifiers = false;
            ErrorInformer.AddMessage("CAN device update: Looking for bootloader device " + stringFromEnums);

            while (DateTime.UtcNow - startTime < maxTime) {
                canHost.CommunicationService.GetConnectedCanDevicesSynchronously();
                USBDeviceService.DetectConnectedCanDevices();
                if (canHost.ConnectedCanBootloaderDevice == null) {
                    Thread.Sleep(200);
                    continue;
                }
                // SequenceEqual needs the same identifiers in the same order.
                if (canHost.ConnectedCanBootloaderDevice.GetFirmwareIdentifiers().SequenceEqual(bootloaderDeviceInfo.Identifiers)) {
                    foundBootloaderDeviceWithMatchingIdentifiers = true;
                    break;
                }
            }

            if (!foundBootloaderDeviceWithMatchingIdentifiers) {
                DisableFirmwareUpdateMode();
                ErrorInformer.AddMessage("CAN device update: Failed to find bootloader device " + stringFromEnums);
                DialogBoxHandler.AddToNotificationQueueError("Failed to update the device because it wasn't detected in update mode. Please try again, or check the knowledge base at support.vendor.example.", 20f, false);
                return;
            }

            UpdateFirmwareOnCanDevice(canHost.ConnectedCanBootloaderDevice, stringFromEnums);
        }
        
        /// <summary>
        /// Entry point for a device already in bootloader mode: there is no bootloader request,
        /// only the lock, the firmware fetch and the DFU write.
        /// </summary>
        public static void UpdateDeviceTypeInBootloaderModeWithTask(PidVidHolder[] bootloaderIds, SimSportsDeviceIdentifier deviceIdentifier, List<Enum> firmwareIdentifiers, ulong addressFirmwareStart, string deviceName, bool unsafeFlag) {
            EnableFirmwareUpdateMode();
            Task.Run(() => {
                if (!AcquireFirmware(firmwareIdentifiers, deviceName, out var stringFromEnums)) {
                    return;
                }
                
                ErrorInformer.AddMessage("Firmware file downloaded - proceeding with update");
                UpdateDeviceTypeInBootloaderMode(bootloaderIds, deviceIdentifier, stringFromEnums, addressFirmwareStart, deviceName, unsafeFlag);
            });
        }

        /// <summary>
        /// Same as the USB variant, for a CAN device already in bootloader mode behind its host.
        /// </summary>
        public static void UpdateCanDeviceInBootloaderModeWithTask(SimSportsBootloaderDevice bootloaderDevice) {
            EnableFirmwareUpdateMode();
            Task.Run(() => {
                if (!AcquireFirmware(bootloaderDevice.GetFirmwareIdentifiers(), bootloaderDevice.GetDeviceName(), out var stringFromEnums)) {
                    return;
                }

                ErrorInformer.AddMessage("Firmware file downloaded - proceeding with update");
                UpdateFirmwareOnCanDevice(bootloaderDevice, stringFromEnums);
            });
        }

        /// <summary>
        /// Shared failure exit for CAN updates: it logs the bootloader's Pid in hex together with
        /// the key, releases the UI lock and queues a twenty-second error notice.
        /// </summary>
        private static void HandleCanUpdateFailure(SimSportsBootloaderDevice bootloaderDevice, string stringFromEnums, string deviceTypehumanized, string logErrorMessage) {
            ErrorInformer.AddErrorWithTrace($"{logErrorMessage} {bootloaderDevice.CanPidVidHolder.Pid:X} | {stringFromEnums}");
            DisableFirmwareUpdateMode();
            DialogBoxHandler.AddToNotificationQueueError($"Failed to update {deviceTypehumanized}. Please try again, or check the knowledge base at support.vendor.example.", 20f, false);
        }

        /// <summary>
        /// Tries each bootloader VID/PID in array order and keeps the first one that opens;
        /// pidVidHolder then names that id for the checks and log lines below.
        /// </summary>
        private static void UpdateDeviceTypeInBootloaderMode(PidVidHolder[] bootloaderIds, SimSportsDeviceIdentifier identifier, string stringFromEnums, ulong addressFirmwareStart, string deviceName, bool unsafeFlag) {
            IsUpdatingFirmware = true;

            LibUsbDfu.Device usbDevice    = null;
            bool             openUsbDevice = false;
            PidVidHolder     pidVidHolder = new PidVidHolder(0, 0, 0);

            for (int i = 0; i < bootloaderIds.Length; i++) {
                pidVidHolder = bootloaderIds[i];
                openUsbDevice = TryOpenUsbDevice(pidVidHolder, out usbDevice);
                if (openUsbDevice) break;
            }

            if (!openUsbDevice || usbDevice == null) {
                DisableFirmwareUpdateMode();
                DialogBoxHandler.AddToNotificationQueueError("Failed to update the device because it wasn't detected in update mode. Please try again, or check the knowledge base at support.vendor.example.", 20f, false);
                return;
            }

            // For a pedal seen at this VID/PID, unless unsafeFlag is set, a newer bootloader is
            // written first and the device is reopened under a different id. If that step fails,
            // the update stops here.
            if (identifier.DeviceType        == SimDeviceType.Pedal  &&
                pidVidHolder.Vid.Equals(0x483)                       &&
                pidVidHolder.Pid.Equals(0xDF11)                      &&
                !unsafeFlag                                          &&
                !UpdateOldPedalBootloader(bootloaderIds, openUsbDevice, ref usbDevice)) {
                return;
            }

            // On a read failure the device is closed here, because DownloadFileToUsbDevice, which
            // otherwise closes it, is never reached.
            if (!GetFirmwareFileFromDisc(stringFromEnums, out byte[] file)) {
                usbDevice.Close();
                usbDevice.Dispose();
                return;
            }

            // The whole file becomes one segment starting at the device's firmware start address.
            var updateSegment =
                    new Segment(addressFirmwareStart, file);
            var raw = new RawMemory();
            raw.TryAddSegment(updateSegment);

            // DownloadFileToUsbDevice closes and disposes the device in both outcomes, so it is
            // not touched afterwards. Wheelbases wait five more seconds before success is
            // reported.
            if (DownloadFileToUsbDevice(usbDevice, raw, OnDownloadFileProgress)) {
                if (identifier.DeviceType == SimDeviceType.Wheelbase) {
                    Thread.Sleep(5000);
                }

                string completedUpdateMessage = $"Completed update of {deviceName}";
                ErrorInformer.AddMessage(completedUpdateMessage);
                DialogBoxHandler.AddToNotificationQueueSuccess(completedUpdateMessage, 6f, false);
            }
            else {
                ErrorInformer.AddErrorWithTrace($"Failed to update {deviceName} with ids {pidVidHolder}");
                DialogBoxHandler.AddToNotificationQueueError($"Communication with {deviceName} failed during update\nPlease reconnect the device and try again or contact support if the issue persists", 20f, false);
            }

            DisableFirmwareUpdateMode();
        }
        /// <summary>
        /// On failure it releases the UI lock and shows its own notice, so callers only need to
        /// return.
        /// </summary>
        private static bool GetFirmwareFileFromDisc(string stringFromEnums, out byte[] file) {
            var savePath  = GetLocalFirmwareFilePath(stringFromEnums);
            try {
                file     = File.ReadAllBytes(savePath);
            }
            catch (Exception e) {
                ErrorInformer.AddErrorMessage("Failed to read firmware file from path " + savePath);
                ErrorInformer.AddException(e);
                DisableFirmwareUpdateMode();
                DialogBoxHandler.AddToNotificationQueueError("Failed to read update file. Please restart RaceHub and try again, or contact support.", 10f, false);
                file = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The key computed here is passed back, so the later read uses the same folder and name
        /// the download wrote.
        /// </summary>
        private static bool AcquireFirmware(List<Enum> firmwareIdentifiers, string deviceName, out string stringFromEnums) {
            stringFromEnums = EnumUtil.GetStringFromEnums(firmwareIdentifiers);
            if (!DownloadLatestFirmwareSTM(stringFromEnums)) {
                ErrorInformer.AddErrorMessage("Firmware download for " + deviceName + " failed");
                DialogBoxHandler.AddToNotificationQueueError("Failed to download the update. Please check your internet connection.", 10f, false);
                DisableFirmwareUpdateMode();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Aborts when more than one device with this VID/PID is attached (1155 is the same value
        /// as 0x483 checked by the caller), since opening by VID/PID alone would be ambiguous.
        /// Otherwise it writes the new bootloader and reopens the device under the first bootloader
        /// id whose Vid is 0x2433. The reopened device goes back through usbDevice; the
        /// openUsbDevice parameter is only a local copy.
        /// </summary>
        private static bool UpdateOldPedalBootloader(PidVidHolder[] bootloaderIds, bool openUsbDevice, ref LibUsbDfu.Device usbDevice) {
            LibUsbDotNet.Main.UsbRegDeviceList pedalBootloaders = UsbDevice.AllDevices.FindAll(x => x.Vid == 1155 && x.Pid == 0xDF11);
            if (pedalBootloaders.Count > 1) {
                DisableFirmwareUpdateMode();
                ErrorInformer.AddMessageWithTrace($"Found {pedalBootloaders.Count} STM bootloader devices during attempted bootloader update - aborting");
                DialogBoxHandler.SpawnConfirmationDialogAsync("Pedal Bootloader Update", "Detected multiple devices in Bootloader/DFU/Update mode. Please disconnect your peripherals, except for the pedals, and try again. A new update will be installed on your pedals, which avoids this issue going forward.\n\nIf you are unable to resolve this issue please contact support");
                return false;
            }

            if (UpdatePedalBootloader(usbDevice)) {
                PidVidHolder bootloaderInfo = null;
                foreach (var pidVidHolder in bootloaderIds) {
                    if (pidVidHolder.Vid.Equals(0x2433)) {
                        bootloaderInfo = pidVidHolder;
                        break;
                    }
                }

                if (bootloaderInfo == null) {
                    return false;
                }

                // This writes to a PidVidHolder held in the caller's array, so the 30-second wait
                // stays on that shared object for any later use.
                bootloaderInfo.MaxWaitTimeMs = 30000;
                openUsbDevice                = TryOpenUsbDevice(bootloaderInfo, out usbDevice);
            }
            else {
                usbDevice.Close();
                usbDevice.Dispose();
                DisableFirmwareUpdateMode();
                return false;
            }

            if (!openUsbDevice || usbDevice == null) {
                DisableFirmwareUpdateMode();
                DialogBoxHandler.AddToNotificationQueueError("Failed to detect the device in update mode. Please try again, or contact support.", 10f, false);
                return false;
            }

            // Reached only with a reopened device; the caller then carries on with the normal
            // firmware write.
            InputLockerManager.SetMessageTextString("Bootloader update has been applied. Updating pedal software");
            return true;
        }

        /// <summary>
        /// Locks input, shows an empty loading bar and sets IsUpdatingFirmware.
        /// DisableFirmwareUpdateMode is its pair and clears both the lock and the flag.
        /// </summary>
        private static void EnableFirmwareUpdateMode() {
            InputLockerManager.EnableInputLocker();
            InputLockerManager.SetLoadingBarEnable(true);
            InputLockerManager.SetLoadingBarValueNormalized(0f);
            IsUpdatingFirmware = true;
        }

        private static void DisableFirmwareUpdateMode() {
            InputLockerManager.DisableInputLocker();
            IsUpdatingFirmware = false;
        }

        /// <summary>
        /// Set by EnableFirmwareUpdateMode and UpdateDeviceTypeInBootloaderMode, and cleared by
        /// DisableFirmwareUpdateMode.
        /// </summary>
        public static bool IsUpdatingFirmware { get; set; }

        /// <summary>
        /// Forwards the device's progress to the given handler, writes the memory image, then calls
        /// Manifest. It returns false on any exception after logging it, and the finally closes and
        /// disposes the device in both cases.
        /// </summary>
        public static bool DownloadFileToUsbDevice(LibUsbDfu.Device usbDevice, RawMemory rawMemory, Action<object, ProgressChangedEventArgs> downloadProgressChangedMethod) {
            usbDevice.DownloadProgressChanged += (o, e) => {
                downloadProgressChangedMethod(o, e);
            };
            try {
                usbDevice.DownloadFirmware(rawMemory);
                usbDevice.Manifest();
            }
            catch (Exception e) {
                ErrorInformer.AddException(e);
                return false;
            }
            finally {
                usbDevice.Close();
                usbDevice.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Updates Pedal STM Bootloader
        /// </summary>
        private static bool UpdatePedalBootloader(LibUsbDfu.Device usbDevice) {
            // Offline, the second-stage bootloader shipped with the installer is used; online, it
            // is downloaded fresh with caching disabled.
            byte[] bin;
            if (!ServicesAndManagers.InternetConnectionService.IsConnectedToInternet) {
                bin = File.ReadAllBytes(InstallerFirmwareFilesPath + "stm32f103vbi_bl_2nd_stage_dfu.bin");
            }
            else {
                try {
                    var client = new WebClient();
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    ErrorInformer.AddErrorMessage(
                        $"Attempting to download file: {DOWNLOAD_URL_BASE}{FIRMWARE_URL_BASE}" + "stm32f103vbi_bl_2nd_stage_dfu.bin");
                    bin = client.DownloadData($"{DOWNLOAD_URL_BASE}{FIRMWARE_URL_BASE}" + "stm32f103vbi_bl_2nd_stage_dfu.bin");
                    client.Dispose();
                }
                catch (Exception e) {
                    ErrorInformer.AddErrorMessage($"Couldn't download firmware file (exception: {e})");
                    DialogBoxHandler.AddToNotificationQueueError(
                        "Failed to download firmware update.\n\nPlease check your internet connection.", 3f, false);
                    return false;
                }
            }

            // An empty download is treated the same as a failed one.
            if (bin.IsNullOrEmpty()) {
                DialogBoxHandler.AddToNotificationQueueError("Failed to download firmware update.\n\nPlease check your internet connection.", 3f, false);
                return false;
            }

            // Written as a single segment at this fixed address.
            var pedalBootloaderUpdateSegment = new Segment(0x8008000, bin);

            var raw = new RawMemory();
            raw.TryAddSegment(pedalBootloaderUpdateSegment);

            InputLockerManager.SetMessageTextString("Updating bootloader - Do not disconnect your pedals");
            // The bar is reset to zero afterwards, so the firmware write that follows starts from
            // empty.
            usbDevice.DownloadProgressChanged += OnDownloadFileProgress;
            usbDevice.DownloadFirmware(raw);
            usbDevice.Manifest();
            usbDevice.Close();
            usbDevice.Dispose();
            InputLockerManager.SetMessageTextString(
                "New bootloader has been downloaded. Waiting for update to be applied");
            InputLockerManager.SetLoadingBarValueNormalized(0);
            return true;
        }

        /// <summary>
        /// Logs only when the percentage changes, tracked in the shared progressLast, and maps
        /// 0–100 onto the bar's 0–1 range, so 45 becomes 0.45.
        /// </summary>
        private static void OnDownloadFileProgress(object sender, ProgressChangedEventArgs eventArgs) {
            try {
                if (progressLast != eventArgs.ProgressPercentage) {
                    ErrorInformer.AddErrorMessage($"Firmware Download Progress: {eventArgs.ProgressPercentage}");
                    progressLast = eventArgs.ProgressPercentage;
                }

                InputLockerManager.SetLoadingBarValueNormalized((float)eventArgs.ProgressPercentage / 100);
            }
            catch (Exception e) {
                ErrorInformer.AddException(e);
            }
        }

        /// <summary>
        /// Polls the USB device list every 100 ms until a device with the holder's VID and PID
        /// appears and opens, or MaxWaitTimeMs passes; 30000 ms allows roughly 300 rounds. A failed
        /// open is logged and retried next round. It returns whether a device was opened, with
        /// usbDevice null otherwise.
        /// </summary>
        public static bool TryOpenUsbDevice(PidVidHolder pidVidHolder, out LibUsbDfu.Device usbDevice) {
            var  stopwatch             = new Stopwatch();
            stopwatch.Start();
            bool foundDevice = false;
            bool deviceOpened = false;
            long timeFound = 0;
            int  tries = 0;
            usbDevice = null;
            while (stopwatch.ElapsedMilliseconds < pidVidHolder.MaxWaitTimeMs) {
                foreach (var usbRegistry in UsbDevice.AllDevices) {
                    if (usbRegistry.Vid == pidVidHolder.Vid &&
                        usbRegistry.Pid == pidVidHolder.Pid) {
                        foundDevice = true;
                        timeFound   = stopwatch.ElapsedMilliseconds;
                    }
                }

                if (foundDevice) {
                    try {
                        // OpenFirst takes the first match in the list, so with several identical
                        // devices this code does not choose which one is opened.
                        usbDevice    = LibUsbDfu.Device.OpenFirst(UsbDevice.AllDevices, pidVidHolder.Vid, pidVidHolder.Pid);
                        deviceOpened = true;
                        ErrorInformer.AddMessageWithTrace($"Found device {pidVidHolder.Vid:X4}:{pidVidHolder.Pid:X4} " +
                                                          $"after {timeFound} ms, and {tries} tries", Environment.StackTrace);
                        break;
                    }
                    catch (Exception e) {
                        ErrorInformer.AddException(e);
                        usbDevice = null;
                    }
                }
                tries++;
                Thread.Sleep(100);
            }

            return deviceOpened;
        }

        /// <summary>
        /// Online, it reads the newest-versions list named with this application's three-part
        /// version, e.g. ending in 1.4.2.txt; offline, it reads the installer's "1.4.2 - Firmware
        /// Versions.txt". Either way the table starts empty, so a failed fetch leaves no newest
        /// versions at all.
        /// </summary>
        private static void GetNewestFirmwareVersions() {
            _firmwareVersionsNewest = new Dictionary<string, Version>(Enum.GetValues(typeof(SimSportsDevices.SimDeviceType)).Length);
            if (!ServicesAndManagers.InternetConnectionService.IsConnectedToInternet) {
                ParseTypeAndVersionFromInstallerFiles(_firmwareVersionsNewest);
                return;
            }
            using (var client = new WebClient()) {
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                DownloadAndParseTypeAndVersionFile(DOWNLOAD_URL_BASE + FIRMWARE_URL_BASE + "NewestFirmwareVersions - RaceHub " + CurrentVersion.ToString(3) + ".txt", _firmwareVersionsNewest);
            }
        }

        private static void ParseTypeAndVersionFromInstallerFiles(Dictionary<string, Version> dictionary) {
            var file = FileUtil.GetFileIfExists(InstallerFirmwareFilesPath + CurrentVersion.ToString(3) + " - Firmware Versions.txt");
            ParseFirmwareFile(InstallerFirmwareFilesPath + CurrentVersion.ToString(3) + " - Firmware Versions.txt", file, dictionary);
        }

        /// <summary>
        /// Download failures are logged and leave the dictionary as it was.
        /// </summary>
        private static void DownloadAndParseTypeAndVersionFile(string filePath, Dictionary<string, Version> dictionary) {
            if (dictionary == null || filePath == null) {
                return;
            }

            using (var client = new WebClient()) {
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                string file;
                try {
                    file = client.DownloadString(filePath);
                }
                catch (Exception e) {
                    ErrorInformer.AddErrorWithTrace("Unable to get download from server.\nPath: " + filePath + " " + e, Environment.StackTrace);
                    return;
                }
                
                ParseFirmwareFile(filePath, file, dictionary);
            }
        }

        /// <summary>
        /// Each line is "ids=version", with the comma-separated ids joined without separators, so
        /// "SteeringWheel,Display=1.14.124" stores key "SteeringWheelDisplay". Keys have to match
        /// EnumUtil.GetStringFromEnums output or lookups miss. Lines without "=", unparsable
        /// versions and duplicate keys throw inside the try and are logged and skipped, so the
        /// first entry for a key wins.
        /// </summary>
        private static void ParseFirmwareFile(string filePath, string file, Dictionary<string, Version> dictionary) {
            foreach (string line in file.Split('\n')) {
                string[] keyValue = line.Split('=');
                try {
                    string key   = keyValue[0].Split(',').Aggregate(string.Empty, (s1, s2) => s1 + s2).Trim();
                    Version value = Version.Parse(keyValue[1]);
                    dictionary.Add(key, value);
                }
                catch (Exception e) {
                    ErrorInformer.AddErrorWithTrace("Error while parsing file from path " + filePath + e, Environment.StackTrace);
                }
            }
        }
        /// <summary>
        /// The line format is "ids=min[,max]": "Pedal=2.5.2,2.9.0" sets both bounds, while
        /// "Pedal=2.5.2" leaves the maximum null. The indexer replaces built-in defaults, and later
        /// duplicates overwrite earlier ones; lines that fail to parse are logged and skipped.
        /// </summary>
        private static void GetSupportedFirmwareVersions() {
            using (var client = new WebClient()) {
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                string file = null;
                string fileName = "RaceHub V" + CurrentVersion.ToString(3) + " Supported Firmware Versions.txt";
                string filePath = DownloadFolder + fileName;
                if (!ServicesAndManagers.InternetConnectionService.IsConnectedToInternet) {
                    file = FileUtil.GetFileIfExists(filePath);
                }
                else {
                    file = DownloadFile(filePath, fileName, client);
                }

                // When neither the server nor the cache gave text, the supported table is left as
                // it was.
                if (file == null) {
                    return;
                }

                foreach (string line in file.Split('\n')) {
                    string[] keyValue = line.Split('=');

                    try {
                        string[] versions = keyValue[1].Split(',');
                        string keyString = keyValue[0].Split(',').Aggregate(string.Empty, (s1, s2) => s1 + s2).Trim();
                        Version firmwareVersionSupportedMin = Version.Parse(versions[0]);
                        Version firmwareVersionSupportedMax = null;
                        if (versions.Length > 1) {
                            firmwareVersionSupportedMax = Version.Parse(versions[1]);
                        }
                        FirmwareVersionsSupported[keyString] = new SimSportsDeviceSupportedVersions(firmwareVersionSupportedMin, firmwareVersionSupportedMax);
                    }
                    catch (Exception e) {
                        ErrorInformer.AddMessageWithTrace("Error while parsing supported firmware versions", Environment.StackTrace);
                        ErrorInformer.AddException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Downloads fileName from the release or dev folder, writes it to filePath and returns the
        /// text read back from disk. If the bytes arrived but couldn't be written, they are decoded
        /// with the system default encoding; on any other failure the previously cached copy at
        /// filePath is returned.
        /// </summary>
        private static string DownloadFile(string filePath, string fileName, WebClient client) {
            bool foundFileOnline = false;
            bool saveFile        = false;
            byte[] fileData = null;
            string url = string.Empty;
            try {
                // Unlike the file-name choice in the callers, debugging and editor sessions also
                // use the release folder here.
                if (ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASE ||
                    ServicesAndManagers.SingletonMonoBehaviour<GetSWVersion>.Instance.versionType == SWVersionType.RELEASECANDIDATE ||
                    DebugManager.IsDebugging                                                      ||
                    DebugManager.IsEditor) {//Check for release version
                    url = DOWNLOAD_URL_BASE + RACEHUB_URL_BASE + fileName;
                }
                else {//Check for dev version
                    url = DOWNLOAD_URL_BASE + RACEHUB_URL_BASE_DEV + fileName;
                }
                fileData = client.DownloadData(url);
                foundFileOnline = true;
                using (FileStream fs = File.Create(filePath)) {
                    fs.Write(fileData);
                }
                
                if (!File.Exists(filePath)) {
                    ErrorInformer.AddMessageWithTrace("Supported firmware versions file wasn't saved properly", Environment.StackTrace);
                    return null;
                }
                saveFile = true;

                return FileUtil.GetFileIfExists(filePath);
            }
            catch (Exception e) {
                ErrorInformer.AddMessage("Unable to access path: " + filePath);
                ErrorInformer.AddErrorWithTrace("Unable to get file from server: " + url + " " + e, Environment.StackTrace);
                if (foundFileOnline && !saveFile) return System.Text.Encoding.Default.GetString(fileData);
                else return FileUtil.GetFileIfExists(filePath);
            }
        }
        
        /// <summary>
        /// Starts an asynchronous installer download from the address fetched during the last
        /// check, and returns an action that runs the installer and quits. progressAction receives
        /// the fraction done, the average bytes per second and a done flag. It gets (1, -1, true)
        /// when the download completes, or at once when an earlier call already finished it.
        /// </summary>
        public static System.Action DownloadAndInstallNewestVersion(Action<float, int, bool> progressAction, System.Action failureAction) {
            string setupFilePath = DownloadFolder + "setup.exe";
            
            if (_hasDownloadedRaceHubUpdate) {
                progressAction.Invoke(1, -1, true);
                return () => {
                    Process.Start(setupFilePath);
                    ApplicationQuitManager.Quit();
                };   
            }

            using (WebClient client = new WebClient()) {
                try {
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore); 

                    if (File.Exists(setupFilePath)) {
                        File.Delete(setupFilePath);
                    }

                    // Speed is a moving average over the last 50 progress events. Example: 500000
                    // bytes in 0.5 s adds a sample of 1000000, and negative samples are stored as
                    // 0.
                    long bytesRecievedLast = 0;
                    DateTime lastTime = DateTime.Now;
                    List<int> bytesPerSecondOverTime = new List<int>();
                    int bytesPerSecondOverTimeMax = 50;
                    client.DownloadProgressChanged += (sender, args) => {
                        long bytesSinceLastUpdate = args.BytesReceived - bytesRecievedLast;
                        var secondsSinceLast = (DateTime.Now - lastTime).TotalSeconds;
                        int bytesPerSecondSinceLast = (int)(bytesSinceLastUpdate / secondsSinceLast);
                        if (bytesPerSecondSinceLast >= 0) {
                            bytesPerSecondOverTime.Add(bytesPerSecondSinceLast);
                        }
                        else {
                            bytesPerSecondOverTime.Add(0);
                        }
                        
                        if (bytesPerSecondOverTime.Count > bytesPerSecondOverTimeMax) {
                            bytesPerSecondOverTime.RemoveAt(0);
                            bytesPerSecondOverTime.TrimExcess();
                        }
                        
                        progressAction.Invoke((float)args.BytesReceived / args.TotalBytesToReceive, (int)bytesPerSecondOverTime.Average(), false);
                        lastTime = DateTime.Now;
                        bytesRecievedLast = args.BytesReceived;
                    };
                    // On error only failureAction runs and the internet state is checked again.
                    // _hasDownloadedRaceHubUpdate stays false, so the next call downloads again.
                    client.DownloadFileCompleted += (sender, args) => {
                        if (args.Error != null) {
                            ErrorInformer.AddException(args.Error);
                            failureAction.Invoke();
                            ServicesAndManagers.InternetConnectionService.CheckInternetConnectionState();
                            return;
                        }
                        
                        _hasDownloadedRaceHubUpdate = true;
                        progressAction.Invoke(1, -1, true);
                    };

                    // The connection check and the download start run on a background task.
                    // Failures there, including a URI exception when no installer address was
                    // fetched, call failureAction.
                    Task.Run(() => {
                        try {
                            if (!ServicesAndManagers.InternetConnectionService.IsConnectedToInternet) {
                                failureAction.Invoke();
                                return;
                            }

                            client.DownloadFileAsync(new Uri(_raceHubSoftwareDownloadUrl), setupFilePath);
                        }
                        catch (Exception e) {
                            ErrorInformer.AddErrorMessage(e.ToString());
                            failureAction.Invoke();
                        }
                    });
                }
                finally {
                    client?.Dispose();
                }
            }

            return () => {
                Process.Start(setupFilePath);
                ApplicationQuitManager.Quit();
            };
        }
        /// <summary>
        /// Reads a two-digit day, month and year from fixed offsets, trying 9, 12 and 15 first and
        /// then 7, 10 and 13, and treats the year as 2000 plus the two digits. If both layouts
        /// fail, the default date set at the top is returned instead of an exception.
        /// </summary>
        public static DateTime GetFirmwareDate(string firmwareString) {
            DateTime date = new DateTime(2000, 1, 1);
            try {
                int day   = Convert.ToInt32(firmwareString.Substring(9, 2));
                int month = Convert.ToInt32(firmwareString.Substring(12, 2));
                int year  = Convert.ToInt32(firmwareString.Substring(15, 2)) + 2000;
                date = new DateTime(year, month, day);
            }
            catch {
                try {
                    int day   = Convert.ToInt32(firmwareString.Substring(7, 2));
                    int month = Convert.ToInt32(firmwareString.Substring(10, 2));
                    int year  = Convert.ToInt32(firmwareString.Substring(13, 2)) + 2000;
                    date = new DateTime(year, month, day);
                }
                catch { }
            }

            return date;
        }

        /// <summary>
        /// Builds a four-character type from two fixed two-character slices. It uses characters 7–8
        /// and 17–18 when a day number parses at offset 9, and characters 4–5 and 15–16 otherwise;
        /// null input gives an empty string.
        /// </summary>
        public static string GetFirmwareType(string firmwareString) {
            if (firmwareString == null) {
                return "";
            }
            string firmwareType = "";
            try {
                // dd/mm/yy
                int day = Convert.ToInt32(firmwareString.Substring(9, 2));
                firmwareType =  firmwareString.Substring(7, 2);
                firmwareType += firmwareString.Substring(17, 2);
            }
            catch
            {
                // mm/dd/yy.
                firmwareType =  firmwareString.Substring(4, 2);
                firmwareType += firmwareString.Substring(15, 2);
            }
            return firmwareType;
        }

        /// <summary>
        /// Compares a with b: a older gives OutDated, equal gives Official and newer gives Beta, so
        /// 1.4.2 against 1.5.0 is OutDated. A null b counts as older than any a, which gives Beta.
        /// </summary>
        public static UpdateState CompareVersions(Version a, Version b) {
            var compareOutput = a.CompareTo(b);
            if (compareOutput < 0) {
                return UpdateState.OutDated;
            }
            else if (compareOutput == 0) {
                return UpdateState.Official;
            }
            else {
                return UpdateState.Beta;
            }
        }
    }
}
