using System;
using System.Threading;
using WinAmpControl;

namespace WinAmpExample
{
    /// <summary>
    /// Usage: WinAmpExample.exe PLAYER FILE.wav [FILE.wav ...]. Starts the player, adds the files,
    /// plays, prints what the library reads back, goes to the next track and stops.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            WinAmp wa = new WinAmp();
            wa.WinAmpPath = args[0];
            wa.Start();
            for (int i = 1; i < args.Length; i++)
            {
                wa.OpenFile(args[i]);
                // OpenFile returns before the player has added the file.
                Thread.Sleep(500);
            }

            wa.Play();
            Thread.Sleep(1000);
            Console.WriteLine("Version:  " + wa.Version);
            Console.WriteLine("Title:    " + wa.SongTitle);
            Console.WriteLine("Status:   " + wa.Status);
            Console.WriteLine("Position: " + wa.TrackPosition + " of " + wa.TrackLength + " s");
            Console.WriteLine("Volume:   " + wa.Volume);

            wa.NextTrack();
            Console.WriteLine("Next:     " + wa.SongTitle);
            wa.Stop();
            Console.WriteLine("Status:   " + wa.Status);
        }
    }
}
