/*
 * Starts the game executable, chosen by operating system bitness, with arguments read from
 * configuration, or shows an error box and returns if the executable is missing.
 */
using System.Windows;
using System.Diagnostics;

namespace TorbeNia
{
    public class Game
    {
        public static void Run()
        {
            string system_folder = (System.Environment.Is64BitOperatingSystem ? "system64" : "system");
            // The path is relative, so both the existence check and the start resolve against the
            // current working directory.
            string game_path = @"./" + system_folder + "/Game.exe";

            if (!System.IO.File.Exists(game_path))
            {
                MessageBox.Show("Failed to start game, could not find game executable! Version check, perhaps?", "Game::StartGame", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var arguments = Configuration.LoadEntry("BaseArguments", "GetActiveWindow");

            Process.Start(new ProcessStartInfo(game_path, arguments));
        }
    }
}
