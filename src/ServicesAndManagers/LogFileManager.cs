using System.IO;
using QuavaVex.Services;
using QuavaVex.Services.SoftwareUpdate;

namespace ServicesAndManagers
{
    public class LogFileManager : SingletonMonoBehaviour<LogFileManager>
    {
        public void WriteLogFile()
        {
            // The user-data path is built with Windows separators; mapping them makes the log a real
            // file in nested folders on other systems too.
            var path = (SoftwareUpdateService.GetWinUserDataPath() + "Logs\\RaceHub.log").Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllLines(path, ErrorInformer.TakeQueuedLines());
        }
    }
}
