/*
 * Loads one watch page through YouTubeService and prints its title and the video and audio files
 * it offers. Each file is shown with the format derived from its itag, the itag and its address. A
 * wrong number of arguments returns 2, and success returns 0.
 */
using System;
using LanmeVel.YouTube;

namespace YouTubeExample
{
    /// <summary>
    /// Usage: YouTubeExample.exe WATCH_PAGE_URL
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: YouTubeExample.exe WATCH_PAGE_URL");
                return 2;
            }

            YouTubeService service = YouTubeService.Create(args[0]);
            Console.WriteLine("Title: " + (service.VideoTitle ?? "(none)"));
            Console.WriteLine("Video files:");
            // Both lists are printed the same way, so an audio file also shows the format derived
            // from its itag.
            foreach (YouTubeVideoFile file in service.AvailableVideoFormat)
            {
                Console.WriteLine($"  {file.VideoFormat,-8} itag {file.Itag,-4} {file.Url}");
            }

            Console.WriteLine("Audio files:");
            foreach (YouTubeVideoFile file in service.AvailableAudioFormat)
            {
                Console.WriteLine($"  {file.VideoFormat,-8} itag {file.Itag,-4} {file.Url}");
            }

            return 0;
        }
    }
}
