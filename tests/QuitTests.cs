using System.IO;
using Host;
using Mediators.LedRendering;
using QuavaVex.Services.SoftwareUpdate;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class QuitTests
    {
        [Fact]
        public void QuitWithoutDevicesRunsQuitActionsWritesLogAndEndsLoop()
        {
            Player.Reset();
            Scene.BuildCore(inputLockerMinTime: 0f);
            Scene.Add<LedMediatorMaster>("LedMediatorMaster").gameObject.SetActive(false);
            var ran = false;
            ApplicationQuitManager.AddApplicationQuitAction(() => ran = true);
            var log = Path.Combine(SoftwareUpdateService.GetWinUserDataPath().Replace('\\', '/'), "Logs", "RaceHub.log");
            if (File.Exists(log))
            {
                File.Delete(log);
            }

            Player.RunFrame();
            Application.Quit();

            Assert.Equal(PlayerExit.Quit, Player.Run(timeoutSeconds: 4));
            Assert.True(ran);
            Assert.Contains("--- Running Quit Actions ---", File.ReadAllText(log));
            Assert.False(DebugManager.IsPlaying);
        }
    }
}
