/*
 * Parses the command line and then either writes a generated song folder or starts a named scene
 * with the parsed options. When a scene starts, each line of standard input is passed to its
 * player as a command and the returned lines are printed. Exit code 2 marks a usage or start
 * error, and 0 marks every other end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SpatialMusicPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: SpatialMusicPlayer <scene> [--data DIR] [--song FOLDER ...] [--music DIR]");
                Console.Error.WriteLine("       SpatialMusicPlayer make-song FOLDER   (writes a generated processed-song folder)");
                Console.Error.WriteLine("scenes: " + string.Join(", ", Scenes.Names));
                return 2;
            }

            // Only the exact two-argument form writes a song. "make-song" with no folder or with
            // extra arguments falls through and is taken as a scene name.
            if (args[0] == "make-song" && args.Length == 2)
            {
                Console.WriteLine("wrote " + SongFolders.Write(Path.GetFullPath(args[1])));
                return 0;
            }

            SceneOptions options = new SceneOptions();
            // The loop starts at 1 because args[0] is the scene. Each option consumes the next
            // argument through i++, so "<scene> --song a --song b" adds two folders.
            for (int i = 1; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                // Only an option in the last position lacks a value. A last argument without the
                // -- prefix reaches the default case instead and is reported as unknown.
                if (value == null && args[i].StartsWith("--", StringComparison.Ordinal))
                {
                    Console.Error.WriteLine(args[i] + " needs a value");
                    return 2;
                }

                switch (args[i])
                {
                    case "--data":
                        // The data folder is kept as given, while --song and --music are made
                        // absolute against the current directory.
                        options.DataFolder = value;
                        i++;
                        break;
                    case "--song":
                        options.SongFolders.Add(Path.GetFullPath(value));
                        i++;
                        break;
                    case "--music":
                        options.MusicFolder = Path.GetFullPath(value);
                        i++;
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }

            Engine.RealTime = true;
            Player player;
            try
            {
                player = Scenes.Start(args[0], options);
            }
            catch (ArgumentException exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 2;
            }

            Console.WriteLine("scene " + args[0] + " started; data folder " + Application.DataRoot);
            string line;
            // The loop runs until end of input or until a line reads "quit" after trimming.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                {
                    break;
                }

                foreach (string output in player.Execute(line))
                {
                    Console.WriteLine(output);
                }
            }

            return 0;
        }
    }

    public class SceneOptions
    {
        public string DataFolder;
        public string MusicFolder;
        /// <summary>
        /// The list starts empty so that repeated --song options can append to it without a null
        /// check.
        /// </summary>
        public List<string> SongFolders = new List<string>();
    }
}
