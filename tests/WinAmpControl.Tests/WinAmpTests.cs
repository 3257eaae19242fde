using System;
using System.IO;
using Xunit;

namespace WinAmpControl.Tests
{
    /// <summary>
    /// Runs WinAmp against the stand-in player in stubs/. Each test has its own state file, named
    /// through the process's environment, so the tests of this one class never run at once.
    /// </summary>
    public class WinAmpTests : IDisposable
    {
        private static readonly string Player = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "winamp");
        private readonly string folder = Path.Combine(Path.GetTempPath(), "winamp-test-" + Guid.NewGuid().ToString("N"));
        private readonly string state;

        public WinAmpTests()
        {
            Directory.CreateDirectory(folder);
            state = Path.Combine(folder, "state");
            Environment.SetEnvironmentVariable("WINAMP_STUB_STATE", state);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StartFindsThePlayerWindowAndCloseClosesIt()
        {
            WinAmp wa = new WinAmp();
            Assert.Equal(0, wa.hWndWinAMP);
            wa.WinAmpPath = Player;
            wa.Start();
            Assert.True(wa.hWndWinAMP > 0);
            wa.SendCommandMessage(WinAmp.Commands.Close);
            Assert.False(wa.FindWindow());
        }
    }
}
