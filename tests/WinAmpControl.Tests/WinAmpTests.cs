/*
 * Drives the WinAmp class against a player program placed next to the test assembly, and checks
 * each result either through the class's own getters or by reading the text state file that player
 * writes. Each test gets a fresh folder under the temp path. The constructor points the player at
 * a state file inside that folder through an environment variable, and Dispose removes the folder.
 * StartPlayer sets the path and starts the player, Add waits until the state file lists a new
 * playlist entry, and MakeWav writes the audio files the tests open.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace WinAmpControl.Tests
{
    /// <summary>
    /// Runs WinAmp against the stand-in player in stubs/. Each test has its own state file, named
    /// through the process's environment, so the tests of this one class never run at once.
    /// </summary>
    public class WinAmpTests : IDisposable
    {
        /// <summary>
        /// Resolved next to the test assembly and named without an extension.
        /// </summary>
        private static readonly string Player = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "winamp");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; the "N"
        /// format gives 32 hex digits without hyphens.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "winamp-test-" + Guid.NewGuid().ToString("N"));
        private readonly string state;

        public WinAmpTests()
        {
            Directory.CreateDirectory(folder);
            state = Path.Combine(folder, "state");
            // The variable is set for the whole process, so a player started later inherits it
            // from this process's environment.
            Environment.SetEnvironmentVariable("WINAMP_STUB_STATE", state);
        }

        public void Dispose()
        {
            // Deletes recursively, taking the state file and every WAV written by MakeWav with it.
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

        [Fact]
        public void OpenFileAddsToThePlaylistAndClearPlaylistEmptiesIt()
        {
            WinAmp wa = StartPlayer();
            Add(wa, MakeWav("first", 5));
            Add(wa, MakeWav("second", 3));
            Assert.Equal("first", wa.SongTitle);
            // A path that does not exist makes OpenFile return false, and the playlist count stays
            // at two.
            Assert.False(wa.OpenFile(Path.Combine(folder, "missing.wav")));
            Assert.Equal(2, PlaylistLength());

            wa.ClearPlaylist();
            Assert.Equal("", wa.SongTitle);
            // With an empty playlist the title reads as an empty string and the length reads as
            // -1.
            Assert.Equal(-1, wa.TrackLength);
        }

        [Fact]
        public void TransportCommandsChangeStatusAndTrack()
        {
            WinAmp wa = StartPlayer();
            Add(wa, MakeWav("first", 5));
            Add(wa, MakeWav("second", 3));
            wa.Play();
            Assert.Equal(WinAmp.PlayStatus.Playing, wa.Status);
            wa.Pause();
            Assert.Equal(WinAmp.PlayStatus.Paused, wa.Status);
            wa.Stop();
            Assert.Equal(WinAmp.PlayStatus.Stopped, wa.Status);

            wa.NextTrack();
            Assert.Equal("second", wa.SongTitle);
            wa.PrevTrack();
            Assert.Equal("first", wa.SongTitle);
        }

        [Fact]
        public void SeekToPositionMovesWithinTheTrackOnly()
        {
            WinAmp wa = StartPlayer();
            Add(wa, MakeWav("first", 5));
            // Five seconds follows from MakeWav: 5000 data bytes at a byte rate of 1000 per
            // second.
            Assert.Equal(5, wa.TrackLength);
            wa.Play();
            // Pausing keeps the position from moving on, so the seek can be read back exactly.
            wa.Pause();
            wa.SeekToPosition(2);
            Assert.Equal(2, wa.TrackPosition);
            Assert.ThrowsAny<Exception>(() => wa.SeekToPosition(6));
            Assert.ThrowsAny<Exception>(() => wa.SeekToPosition(-1));
        }

        [Fact]
        public void VolumeReadsBackThroughTheSoundDevice()
        {
            WinAmp wa = StartPlayer();
            wa.Volume = 200;
            Assert.Equal(200, wa.Volume);
            Assert.ThrowsAny<Exception>(() => wa.Volume = 256);
            Assert.ThrowsAny<Exception>(() => wa.Volume = -1);
        }

        [Fact]
        public void BalanceMapsNegativeValuesIntoTheUpperByte()
        {
            WinAmp wa = StartPlayer();
            wa.Balance = -1;
            Assert.Contains("pan 254\n", File.ReadAllText(state));
            wa.Balance = 100;
            Assert.Contains("pan 100\n", File.ReadAllText(state));
            Assert.ThrowsAny<Exception>(() => wa.Balance = 128);
            Assert.ThrowsAny<Exception>(() => wa.Balance = -128);
        }

        [Fact]
        public void EqualizerBandsAndPreAmpAreSetApart()
        {
            WinAmp wa = StartPlayer();
            wa.SetEQ(3, 20);
            wa.PreAmp = 40;
            Assert.Equal(20, wa.GetEQ(3));
            Assert.Equal(40, wa.PreAmp);
            Assert.ThrowsAny<Exception>(() => wa.SetEQ(10, 0));
            Assert.ThrowsAny<Exception>(() => wa.SetEQ(0, 64));
            Assert.ThrowsAny<Exception>(() => wa.GetEQ(-1));
            Assert.ThrowsAny<Exception>(() => wa.PreAmp = 64);
            Assert.ThrowsAny<Exception>(() => wa.PreAmp = -1);
            // The setters that threw left the pre-amp at the value it had before.
            Assert.Equal(40, wa.PreAmp);
        }

        [Fact]
        public void VersionIsFormattedFromTheHexNumber()
        {
            // The stand-in reports 0x5066.
            Assert.Equal("5.06.6", StartPlayer().Version);
        }

        [Fact]
        public void WinAmpPathTriesTheRegistryThenTheDefaultLocationAndKeepsOnlyAnExistingFile()
        {
            // Without the registry key, the default location is tried. Off Windows its path is one
            // file name, here in the test's folder.
            string defaultPath = "C:\\Program Files\\WinAmp\\WinAmp.exe";
            string saved = Environment.CurrentDirectory;
            // Makes the relative default path resolve inside the test's folder, and is restored in
            // the finally block.
            Environment.CurrentDirectory = folder;
            try
            {
                // Creating an empty file is enough, because only the file's existence is checked.
                File.WriteAllText(defaultPath, "");
                Assert.Equal(defaultPath, new WinAmp().WinAmpPath);
            }
            finally
            {
                Environment.CurrentDirectory = saved;
            }

            string key = @"Applications\Winamp.exe\shell\open\command";
            using (var command = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(key))
                command.SetValue("", "\"" + Player + "\" \"%1\"");
            try
            {
                WinAmp wa = new WinAmp();
                Assert.Equal(Player, wa.WinAmpPath);
                wa.WinAmpPath = Path.Combine(folder, "missing");
                // A path that does not exist is ignored, and the earlier value is kept.
                Assert.Equal(Player, wa.WinAmpPath);
                string other = MakeWav("other", 1);
                // Any existing file is accepted, even a WAV file.
                wa.WinAmpPath = other;
                Assert.Equal(other, wa.WinAmpPath);
            }
            finally
            {
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(@"Applications\Winamp.exe");
            }
        }

        private WinAmp StartPlayer()
        {
            WinAmp wa = new WinAmp();
            wa.WinAmpPath = Player;
            wa.Start();
            return wa;
        }

        /// <summary>
        /// OpenFile returns before the player has added the file, so this waits until the state
        /// file lists it.
        /// </summary>
        private void Add(WinAmp wa, string file)
        {
            int count = PlaylistLength();
            Assert.True(wa.OpenFile(file));
            // Polls up to 100 times at 100 ms each, so it gives up after about 10 seconds without
            // failing; later assertions catch a file that never arrived.
            for (int i = 0; i < 100 && PlaylistLength() <= count; i++)
                Thread.Sleep(100);
        }

        private int PlaylistLength()
        {
            // Counts the entries that follow a newline and "file ". For example, "x\nfile a\nfile
            // b\n" splits into three pieces, which gives 2. ReadAllText throws if the player has
            // not yet written the state file.
            return File.ReadAllText(state).Split(new[] { "\nfile " }, StringSplitOptions.None).Length - 1;
        }

        /// <summary>Writes a WAV file of silence, 8-bit mono at 1000 samples a second.</summary>
        private string MakeWav(string name, int seconds)
        {
            string path = Path.Combine(folder, name + ".wav");
            // One byte per sample at 1000 samples a second, so 5 seconds gives 5000 data bytes.
            int data = 1000 * seconds;
            using (var w = new BinaryWriter(File.Create(path), Encoding.ASCII))
            {
                // The RIFF size counts everything after its own field: 36 header bytes plus the
                // data, which is 5036 for 5 seconds.
                w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVE".ToCharArray());
                // A fmt chunk of 16 bytes, with format 1 (PCM) and one channel.
                w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
                // Sample rate 1000, byte rate 1000, block align 1 and 8 bits per sample.
                w.Write(1000); w.Write(1000); w.Write((short)1); w.Write((short)8);
                w.Write("data".ToCharArray()); w.Write(data);
                // In 8-bit PCM, samples are unsigned and 0x80 is the midpoint, so this writes
                // silence.
                for (int i = 0; i < data; i++) w.Write((byte)0x80);
            }
            return path;
        }
    }
}
