/*
 * Drives a running Winamp player from .NET by finding its main window by class name and sending it
 * Win32 messages. Transport and dialog actions go as WM_COMMAND with a command id. Queries and
 * settings go as WM_USER, with a data value in wParam and a request id in lParam. The window
 * handle in hWndWinAMP is the state every message uses: the constructor looks it up once, and
 * SendCommandMessage and Start's wait loop refresh it. Start and OpenFile launch the player from a
 * path found through the registry, a known folder or a disk search.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;

namespace WinAmpControl
{
    public class WinAmp
    {

        #region Declarations

        /// <summary>
        /// Request ids sent as the lParam of WM_USER, with the value or index in wParam.
        /// GetTrackPosition and GetTrackLength share one id, and the wParam chosen by TrackPosition
        /// (0) and TrackLength (1) tells them apart.
        /// </summary>
        public enum UserMessages
        {
            GetVersion = 0,
            ClearPlayList = 101,
            GetStatus = 104,
            GetTrackPosition = 0x69,
            GetTrackLength = 0x69,
            SeekToPosition = 0x6a,
            SetVolume = 122,
            SetBallance = 0x7b,
            GetEQData = 0x7f,
            SetEQData = 0x80,
        }

        /// <summary>
        /// Menu command ids sent as the wParam of WM_COMMAND through SendCommandMessage, with
        /// lParam 0.
        /// </summary>
        public enum Commands
        {
            PrevTrack = 40044,
            NextTrack = 40048,
            Play = 40045,
            Pause = 40046,
            Stop = 40047,
            FadeOutStop = 40147,
            StopAfterTrack = 40157,
            FastForward = 40148,
            FastRewind = 40144,
            PlayListHome = 40154,
            DialogOpenFile = 40029,
            DialogOpenURL = 40155,
            DialogFileInfo = 40188,
            TimeDisplayElapsed = 40037,
            TimeDisplayRemaining = 40038,
            TogglePreferences = 40012,
            DialogVisualOptions = 40190,
            DialogVisualPluginOptions = 40191,
            StartVisualPlugin = 40192,
            ToggleAbout = 40041,
            ToggleAutoScroll = 40189,
            ToggleAlwaysOnTop = 40019,
            ToggleWindowShade = 40042,
            TogglePlayListWindowShade = 40266,
            ToggleDoublSize = 40165,
            ToggleEQ = 40036,
            TogglePlayList = 40040,
            ToggleMainWindow = 40258,
            ToggleMiniBrowser = 40298,
            ToggleEasyMode = 40186,
            VolumeUp = 40058,
            VolumeDown = 40059,
            ToggleRepear = 40022,
            ToggleShuffle = 40023,
            DialogJumpToTime = 40193,
            DialogJumpToFile = 40194,
            DialogSkinSelector = 40219,
            DialogConfigureVisualPlugin = 40221,
            ReloadSkin = 40291,
            Close = 40001,
        }

        /// <summary>
        /// Values returned by Status. Status maps Winamp's raw reply onto them: 1 to Playing, 3 to
        /// Paused, and anything else to Stopped.
        /// </summary>
        public enum PlayStatus
        {
            Playing = 0,
            Stopped = 1,
            Paused = 2,
        }

        /// <summary>
        /// Returns the handle of a top-level window with the given class name, or 0 when none
        /// matches, which FindWindow() below treats as not found.
        /// </summary>
        [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
        private static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Waits for Winamp's window procedure to handle the message and returns its reply, which
        /// the getters use as their value.
        /// </summary>
        [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
        private static extern int SendMessage(int hwnd, int wMsg, int wParam, int lParam);

        [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
        private static extern ushort GetWindowText(int hwnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
        private static extern ushort GetWindowTextLength(int hwnd);

        /// <summary>
        /// Reads the packed level of a wave-out device, with the left channel in the low word and
        /// the right channel in the high word.
        /// </summary>
        [DllImport("winmm", CallingConvention = CallingConvention.StdCall)]
        private static extern ushort waveOutGetVolume(int uDeviceID, out uint lpdwVolume);

        /// <summary>
        /// Fills WAVEOUTCAPS. uSize must be the marshalled size, which Volume passes with
        /// Marshal.SizeOf.
        /// </summary>
        [DllImport("winmm", CallingConvention = CallingConvention.StdCall)]
        private static extern ushort waveOutGetDevCaps(int uDeviceID, ref WAVEOUTCAPS lpCaps, int uSize);

        [DllImport("winmm", CallingConvention = CallingConvention.StdCall)]
        private static extern ushort waveOutGetNumDevs();


        /// <summary>
        /// WM_COMMAND (0x111) and WM_USER (0x400), the two message numbers this class sends.
        /// </summary>
        private const int WM_COMMAND = 273;
        private const int WM_USER = 1024;
        private const string vbQuote = "\"";
        /// <summary>
        /// Bit flags of WAVEOUTCAPS.dwFormats, followed by those of dwSupport. Volume tests
        /// WAVECAPS_LRVOLUME to learn whether the device keeps separate left and right levels.
        /// </summary>
        private const int WAVE_FORMAT_1M08 = 1;
        private const int WAVE_FORMAT_1M16 = 4;
        private const int WAVE_FORMAT_1S08 = 2;
        private const int WAVE_FORMAT_1S16 = 8;
        private const int WAVE_FORMAT_2M08 = 16;
        private const int WAVE_FORMAT_2M16 = 64;
        private const int WAVE_FORMAT_2S08 = 32;
        private const int WAVE_FORMAT_2S16 = 128;
        private const int WAVE_FORMAT_4M08 = 256;
        private const int WAVE_FORMAT_4M16 = 1024;
        private const int WAVE_FORMAT_4S08 = 512;
        private const int WAVE_FORMAT_4S16 = 2048;
        private const int WAVECAPS_LRVOLUME = 8;
        private const int WAVECAPS_PITCH = 1;
        private const int WAVECAPS_PLAYBACKRATE = 2;
        private const int WAVECAPS_SAMPLEACCURATE = 32;
        private const int WAVECAPS_SYNC = 16;
        private const int WAVECAPS_VOLUME = 4;


        /// <summary>
        /// Passed by ref to waveOutGetDevCaps, so the field order and the 32-element name array set
        /// the marshalled size and offsets.
        /// </summary>
        private struct WAVEOUTCAPS
        {
            public ushort wMid; // 2 Bytes
            public ushort wPid; // 2 Bytes
            public uint vDriverVersion; // 4 Bytes
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public char[] szPname; // 32 Bytes
            public uint dwFormats; // 4 Bytes
            public ushort wChannels; // 2 Bytes
            public uint dwSupport; // 4 Bytes
        }

        #endregion


        #region Private Members

        /// <summary>
        /// Handle of Winamp's main window, 0 until found. Every SendMessage call targets it.
        /// </summary>
        private int m_hWndWinAMP;
        /// <summary>
        /// Cached executable path. The empty string means not yet resolved, and WinAmpPath fills it
        /// on its first success.
        /// </summary>
        private string m_WinAmpPath = "";

        #endregion


        #region Public Members

        /// <summary>
        /// If Winamp isn't running, the handle stays 0 until Start or another FindWindow call sets
        /// it.
        /// </summary>
        public WinAmp()
        {
            FindWindow();
        }

        public int hWndWinAMP
        {
            get { return m_hWndWinAMP; }
            set { m_hWndWinAMP = value; }
        }

        /// <summary>
        /// Parses the window caption, which puts a number and ". " before the title and " - Winamp"
        /// after it. For "3. Song - Winamp", ". " is at 1, so idx is 3; the suffix starts at 7, and
        /// Substring(3, 4) gives "Song". With no ". ", IndexOf gives -1, idx becomes 1 and the
        /// empty string is returned.
        /// </summary>
        public string SongTitle
        {
            get
            {
                // The extra character leaves room for the terminating null that GetWindowText
                // writes within nMaxCount.
                int length = GetWindowTextLength(hWndWinAMP) + 1;
                StringBuilder buff = new StringBuilder(length);
                GetWindowText(hWndWinAMP, buff, length);
                string title = buff.ToString();
                int idx = title.IndexOf(". ") + 2;
                if (idx == 1)
                    return "";
                else
                {
                    title = title.Substring(idx, title.IndexOf(" - Winamp") - idx);
                    return title;
                }
            }
        }

        /// <summary>
        /// Stores the handle as well as reporting whether it is non-zero, so one call both tests
        /// for Winamp and refreshes the handle.
        /// </summary>
        public bool FindWindow()
        {
            hWndWinAMP = FindWindow("Winamp v1.x", null);
            return (hWndWinAMP > 0);
        }



        /// <summary>
        /// Both arguments are checked before any message is sent, so an out-of-range call leaves
        /// every band unchanged.
        /// </summary>
        public void SetEQ(int EQIndex, int EQValue)
        {
            if (!((EQIndex >= 0) & (EQIndex <= 9)))
                throw new Exception("EQIndex out of range.");

            if (!((EQValue >= 0) & (EQValue <= 63)))
                throw new Exception("EQValue out of range.");

            // Order matters: the GetEQData request selects the band by index, and the SetEQData
            // request that follows writes to the band selected last.
            SendMessage(hWndWinAMP, WM_USER, EQIndex, (int)UserMessages.GetEQData);
            SendMessage(hWndWinAMP, WM_USER, EQValue, (int)UserMessages.SetEQData);
        }

        public int PreAmp
        {
            get
            {
                // Index 10 is one past the bands 0-9 that GetEQ accepts, and it reads the preamp
                // level.
                return SendMessage(hWndWinAMP, WM_USER, 10, (int)UserMessages.GetEQData);
            }
            set
            {
                if (value < 0 | value > 63) throw new Exception("PreAmpValue is out of range.");
                // Reading PreAmp selects index 10, so the write after it sets the preamp.
                _ = PreAmp;
                SendMessage(hWndWinAMP, WM_USER, value, (int)UserMessages.SetEQData);
            }
        }

        public void ClearPlaylist()
        {
            SendMessage(hWndWinAMP, WM_USER, 0, (int)UserMessages.ClearPlayList);
        }


        public PlayStatus Status
        {
            get
            {
                var status = SendMessage(hWndWinAMP, WM_USER, 0, (int)UserMessages.GetStatus);
                // A reply of 0, including the 0 that SendMessage returns for a missing window,
                // maps to Stopped along with any other value besides 1 and 3.
                if (status == 1) { return PlayStatus.Playing; }
                else if (status == 3) { return PlayStatus.Paused; }
                else { return PlayStatus.Stopped; }
            }
        }

        public float TrackPosition
        {
            get
            {
                var position = SendMessage(hWndWinAMP, WM_USER, 0, (int)UserMessages.GetTrackPosition);
                // A reply of -1 is passed through as -1. Otherwise the millisecond reply is
                // divided by 1000 in integer arithmetic before it widens to float, so 83500
                // becomes 83.
                if (position != -1) return position/1000; return -1;
            }
        }


        public int GetEQ(int EQIndex)
        {
            if (EQIndex < 0 | EQIndex > 9) throw new Exception("EQIndex is out of range.");

            return SendMessage(hWndWinAMP, WM_USER, EQIndex, (int)UserMessages.GetEQData);
        }


        /// <summary>
        /// The getter reads the default wave-out device (id -1), while the setter sends the level
        /// to Winamp.
        /// </summary>
        public int Volume
        {
            get
            {
                uint SupportFlags, Volume, LeftVolume, RightVolume;

                WAVEOUTCAPS woc = new WAVEOUTCAPS();
                woc.szPname = new char[32];

                waveOutGetDevCaps(-1, ref woc, Marshal.SizeOf(woc));
                // When the device keeps separate channel levels, the left one is used; otherwise
                // the low word holds the single level.
                if ((woc.dwSupport & WAVECAPS_LRVOLUME) == WAVECAPS_LRVOLUME)
                    SupportFlags = 0x02;
                else
                    SupportFlags = 0x01;

                waveOutGetVolume(-1, out Volume);
                if (SupportFlags == 0x01)
                    Volume = Volume & 0xFFFF;
                else
                {
                    LeftVolume = Volume & 0x0000FFFF;
                    // For a packed 0x8000FFFF, LeftVolume is 0xFFFF and RightVolume is 0x8000;
                    // only the left level is kept, giving 255 after the shift.
                    RightVolume = (Volume & 0xFFFF0000) / 0x10000;
                    Volume = LeftVolume;
                }
                // The high byte of the 16-bit level is returned, so the result is always 0-255.
                return (int)Volume >> 8;
            }
            set
            {
                // Accepts the same 0-255 scale that the getter returns.
                if (value < 0 | value > 255) throw new Exception("Volume out of range.");
                SendMessage(hWndWinAMP, WM_USER, value, (int)UserMessages.SetVolume);
            }
        }

        public int Balance
        {
            get
            {
                return 0;
            }
            set
            {
                int Temp;
                if (value < -127 | value > 127) throw new Exception("Ballance is out of range.");

                // Negative values move above 127: -1 becomes 254 and -127 becomes 128. Values from
                // 0 to 127 pass unchanged, so the sent value stays within 0-254.
                if (value < 0)
                    Temp = 0xFF + value;
                else
                    Temp = value;
                SendMessage(hWndWinAMP, WM_USER, Temp, (int)UserMessages.SetBallance);
            }
        }

        /// <summary>
        /// The range check costs one extra message through TrackLength. The position is then sent
        /// in milliseconds, so 90 becomes 90000.
        /// </summary>
        public void SeekToPosition(int PositionInSec)
        {
            if (PositionInSec < 0 | PositionInSec > this.TrackLength) throw new Exception("PositionInSec is out of range.");
            SendMessage(hWndWinAMP, WM_USER, PositionInSec * 1000, (int)UserMessages.SeekToPosition);
        }

        public int TrackLength
        {
            get
            {
                // wParam 1 asks for the length in seconds, where TrackPosition's wParam 0 asks for
                // the position.
                var length = SendMessage(hWndWinAMP, WM_USER, 1, (int)UserMessages.GetTrackPosition);
                return length;
            }
        }

        public string Version
        {
            get
            {
                int version = SendMessage(hWndWinAMP, WM_USER, 0, (int)UserMessages.GetVersion);

                string result;
                // The version is formatted as hex. For example, 0x5066 becomes "5066" and then
                // "5.06.6". Fewer than four hex digits gives "Unknown".
                string hex = version.ToString("X");
                if (hex.Length > 3)
                {
                    result = hex.Substring(0, 1) + ".";
                    result = result + hex.Substring(1, 2) + ".";
                    result = result + hex.Substring(3, hex.Length - 3);
                    return result;
                }
                else
                    return "Unknown";
            }
        }

        /// <summary>
        /// Uses a minimized window style for the started process.
        /// </summary>
        public bool OpenFile(string filename)
        {
            return OpenFile(filename, ProcessWindowStyle.Minimized);
        }

        /// <summary>
        /// Returns false without launching when the file does not exist. A true result means the
        /// process was started with /ADD, not that Winamp accepted the file. The quotes keep a path
        /// with spaces as one argument.
        /// </summary>
        public bool OpenFile(string filename, ProcessWindowStyle WindowStyle)
        {
            if (File.Exists(filename))
            {
                StartWinAmp("/ADD " + vbQuote + filename + vbQuote, WindowStyle);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Waits for the window by default.
        /// </summary>
        public void Start()
        {
            Start(true);
        }

        /// <summary>
        /// The player is launched on every call. The wait flag only controls whether the handle is
        /// refreshed before returning, and after the timeout it may still be 0.
        /// </summary>
        public void Start(bool wait)
        {
            StartWinAmp("", ProcessWindowStyle.Normal);
            // The loop polls every 100 ms until the window appears, for at most 10 seconds.
            long start = DateTime.Now.Ticks;
            if (wait == true)
                while (!FindWindow() && (DateTime.Now.Ticks - start) < 10 * TimeSpan.TicksPerSecond)
                    Thread.Sleep(100);
        }

        public string WinAmpPath
        {
            get
            {
                // Check to See if The Path is Already set First
                if (!m_WinAmpPath.Equals("")) return m_WinAmpPath;

                // Try to lookup the app in the registry first
                string path = (string)Registry.ClassesRoot.OpenSubKey("Applications")?.OpenSubKey("Winamp.exe")?.OpenSubKey("shell")?.OpenSubKey("open")?.OpenSubKey("command")?.GetValue("") ?? "";
                // The registry value holds a quoted exe followed by ' "%1"'. Those five characters
                // are cut and the remaining quotes removed, so "D:\Winamp\winamp.exe" "%1" becomes
                // D:\Winamp\winamp.exe.
                if (path.EndsWith(" \"%1\"")) path = path.Substring(0, path.Length - 5);
                path = path.Replace(vbQuote, "");
                // A missing key yields an empty path, which fails File.Exists and falls through to
                // the next source.
                if (File.Exists(path))
                {
                    m_WinAmpPath = path;
                    return m_WinAmpPath;
                }

                // Lets see if we can find it in the default location
                path = "C:\\Program Files\\WinAmp\\WinAmp.exe";
                if (File.Exists(path))
                {
                    m_WinAmpPath = path;
                    return m_WinAmpPath;
                }

                // Look for the WinAmp.exe in the Program Files directory
                path = FindFile("WinAmp.exe", "C:\\Program Files");
                if (!path.Equals(""))
                {
                    m_WinAmpPath = path;
                    return path;
                }

                // Last best chance search the whole hard drive for it
                path = FindFile("WinAmp.exe");
                if (!path.Equals(""))
                {
                    m_WinAmpPath = path;
                    return path;
                }

                // Reached only when every source fails. Start and OpenFile receive this exception
                // through StartWinAmp.
                throw (new Exception("WinAmp Could Not Be Found"));
            }
            set
            {
                // A path that does not exist is ignored without error, so the getter keeps
                // resolving on its own.
                if (File.Exists(value))
                    m_WinAmpPath = value;
            }
        }

        #endregion


        #region Private Methods

        private static string FindFile(string filename)
        {
            return FindFile(filename, "C:\\");
        }

        /// <summary>
        /// Depth-first search that returns the first match in directory order, or the empty string
        /// when none is found, which callers test as the not-found marker.
        /// </summary>
        private static string FindFile(string filename, string path)
        {
            string result = path + System.IO.Path.DirectorySeparatorChar + filename;
            if (File.Exists(result))
            {
                return result;
            }
            else
            {
                string[] directories;
                // A folder that can't be read is skipped.
                try { directories = System.IO.Directory.GetDirectories(path); }
                catch (UnauthorizedAccessException) { return ""; }
                // Only access errors are caught above, so any other exception from GetDirectories
                // ends the whole search.
                for (int i = 0; i < directories.Length; i++)
                {
                    result = FindFile(filename, directories[i]);
                    if (!result.Equals("")) return result;
                }
                return "";
            }
        }

        /// <summary>
        /// Reading WinAmpPath here may trigger a registry lookup or a disk search, and it throws if
        /// the executable cannot be found.
        /// </summary>
        private void StartWinAmp(string args, ProcessWindowStyle WindowStyle)
        {
            Process p = new Process();
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = WinAmpPath;
            psi.Arguments = args;
            psi.WindowStyle = WindowStyle;
            p.StartInfo = psi;
            p.Start();
            // Dispose releases this object's hold on the process, and the started player keeps
            // running.
            p.Dispose();
        }

        #endregion

        #region Send Command

        /// <summary>
        /// Refreshes the handle first and drops the command without error when no window exists.
        /// The WM_USER members, by contrast, use the stored handle as it is.
        /// </summary>
        public void SendCommandMessage(Commands CommandMessage)
        {
            if (FindWindow()) SendMessage(hWndWinAMP, WM_COMMAND, (int)CommandMessage, 0);
        }

        /// <summary>
        /// This method and those below each send one fixed command through SendCommandMessage.
        /// </summary>
        public void Play()
        {
            SendCommandMessage(Commands.Play);
        }

        public void PrevTrack()
        {
            SendCommandMessage(Commands.PrevTrack);
        }

        public void NextTrack()
        {
            SendCommandMessage(Commands.NextTrack);
        }

        public void Pause()
        {
            SendCommandMessage(Commands.Pause);
        }

        public void Stop()
        {
            SendCommandMessage(Commands.Stop);
        }

        #endregion
    }
}
