/*
 * Options panel that switches game files between their live location and an alternate copy kept
 * under a tweaks folder, and records each choice in application settings. Each tweak is a
 * TweakInfo naming its folder and the files it swaps. The constructor reads the settings to mark
 * the current choice in each button pair. Each click handler swaps that tweak's files and then
 * saves its flag. GetTweakFiles exposes every tweak file under either location together with its
 * flag, and the static tweak fields are shared by all instances and by GetTweakFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Technewlogic.WpfDialogManagement.Contracts;
using File = System.IO.File;

namespace TorbeNia
{
    /// <summary>
    /// Interaction logic for OptionsControl.xaml
    /// </summary>
    public partial class OptionsControl
    {
        /// <summary>
        /// Host dialog, set by whoever shows this control. The handlers use it only to close the
        /// dialog after a failed swap, and a null value would make that call throw from inside the
        /// catch block.
        /// </summary>
        public IDialog Dialog { get; set; }

        /// <summary>
        /// One swapped file: file_name is its name inside the tweak's folder, and real_path is its
        /// live location relative to the current directory.
        /// </summary>
        public struct TweakFileInfo
        {
            public string file_name;
            public string real_path;
        }

        /// <summary>
        /// A tweak: path is its folder relative to the current directory, files are the files it
        /// swaps, and active is the settings flag copied in by GetTweakFiles. Because this is a
        /// struct, each dictionary entry and each argument is a separate copy.
        /// </summary>
        public struct TweakInfo
        {
            public string path;
            public TweakFileInfo[] files;
            public bool active;
        }

        // Files that exist in tweaks/ folder
        private static TweakInfo camera_tweak = new TweakInfo
        {
            path = "tweaks/camera",
            files = new TweakFileInfo[] { new TweakFileInfo { file_name = "CameraConf.clu", real_path = "scripts/lua/CameraConf.clu" } }
        };

        private static TweakInfo animation_tweak = new TweakInfo
        {
            path = "tweaks/animation",
            files = new TweakFileInfo[] { new TweakFileInfo { file_name = "CharacterAction.tx", real_path = "scripts/txt/CharacterAction.tx" } }
        };

        private static TweakInfo weapon_glow_tweak = new TweakInfo
        {
            path = "tweaks/weapon_glow",
            files = new TweakFileInfo[] { new TweakFileInfo { file_name = "ItemRefineInfo.bin", real_path = "scripts/table/ItemRefineInfo.bin" } }
        };

        private static TweakInfo ring_glow_tweak = new TweakInfo
        {
            path = "tweaks/ring_glow",
            files = new TweakFileInfo[] { new TweakFileInfo { file_name = "itemeffect.bin", real_path = "scripts/table/itemeffect.bin" } }
        };

        private static TweakInfo floor_tweak = new TweakInfo
        {
            path = "tweaks/floor",
            files = new TweakFileInfo[] { new TweakFileInfo { file_name = "terraininfo.bin", real_path = "scripts/table/terraininfo.bin" } }
        };

        /// <summary>
        /// The only tweak with two files. SwapTweakFiles moves both in one call, and GetTweakFiles
        /// adds four keys for it.
        /// </summary>
        private static TweakInfo ts_tweak = new TweakInfo
        {
            path = "tweaks/ts",
            files = new TweakFileInfo[] {
                    new TweakFileInfo { file_name = "01000021.par", real_path = "effect/01000021.par" },
                    new TweakFileInfo { file_name = "01000021(a).eff", real_path = "effect/01000021(a).eff" }
                }
        };

        public OptionsControl( )
        {
            InitializeComponent();

            // Each pair shows its current choice as SELECTED and disabled, leaving only the button
            // that reverses the swap clickable. For the animation, glow and ring pairs only the
            // chosen button is changed, and the other keeps the state given by
            // InitializeComponent.
            if (Properties.Settings.Default.AnimationTweak)
            {
                btn_AnimationTweakDW.Content = "SELECTED";
                btn_AnimationTweakDW.IsEnabled = false;
            } else {
                btn_AnimationTweakVanilla.Content = "SELECTED";
                btn_AnimationTweakVanilla.IsEnabled = false;
            }

            // GlowTweak true marks btn_WeaponGlowTweak, whose handler's message calls that choice
            // No Weapon Glow.
            if ( Properties.Settings.Default.GlowTweak ) {
                btn_WeaponGlowTweak.Content = "SELECTED";
                btn_WeaponGlowTweak.IsEnabled = false;
            } else {
                btn_NoGlow.Content = "SELECTED";
                btn_NoGlow.IsEnabled = false;
            }

            // RingGlowTweak true means the no-ring-glow side is chosen, matching
            // btn_NoRingGlow_Click.
            if ( Properties.Settings.Default.RingGlowTweak ) {
                btn_NoRingGlow.Content = "SELECTED";
                btn_NoRingGlow.IsEnabled = false;
            } else {
                btn_RingGlow.Content = "SELECTED";
                btn_RingGlow.IsEnabled = false;
            }

            if ( Properties.Settings.Default.FloorTweak ) { // This is actually inverted, but it's just how it is :)
                btn_NewFloor.Content = "SELECT";
                btn_NewFloor.IsEnabled = true;
                btn_OldFloor.Content = "SELECTED";
                btn_OldFloor.IsEnabled = false;
            } else {
                btn_NewFloor.Content = "SELECTED";
                btn_NewFloor.IsEnabled = false;
                btn_OldFloor.Content = "SELECT";
                btn_OldFloor.IsEnabled = true;
            }

            // Both buttons are set in each branch, as in the floor block.
            if ( Properties.Settings.Default.TSTweak ) {
                btn_TS_enable.Content = "SELECTED";
                btn_TS_enable.IsEnabled = false;
                btn_TS_disable.Content = "SELECT";
                btn_TS_disable.IsEnabled = true;
            } else {
                btn_TS_enable.Content = "SELECT";
                btn_TS_enable.IsEnabled = true;
                btn_TS_disable.Content = "SELECTED";
                btn_TS_disable.IsEnabled = false;
            }
        }

        /// <summary>
        /// Builds a lookup from lowercase relative path to tweak with two keys per file: its live
        /// path and its path in the tweak folder. For the camera tweak these are
        /// scripts/lua/cameraconf.clu and tweaks/camera/cameraconf.clu, so a path from either side
        /// finds the tweak. The six tweaks give 14 keys. The keys use forward slashes and lower
        /// case, so a caller's path only matches if it is written the same way.
        /// </summary>
        public static Dictionary<string, TweakInfo> GetTweakFiles()
        {
            Dictionary<string, TweakInfo> values = new Dictionary<string, TweakInfo>();

            // active is written to the static field before its files are added, so each stored
            // copy carries the current setting, and the field keeps that value afterwards. The
            // camera flag is only read here, because this control has no camera buttons.
            camera_tweak.active = Properties.Settings.Default.CameraTweak;
            foreach ( TweakFileInfo file in camera_tweak.files) {
                // Add throws ArgumentException on a repeated key, so two tweaks sharing a path
                // would make the whole call fail.
                values.Add( file.real_path.ToLower(), camera_tweak );
                values.Add( (camera_tweak.path+'/'+file.file_name).ToLower(), camera_tweak );
            }

            animation_tweak.active = Properties.Settings.Default.AnimationTweak;
            foreach ( TweakFileInfo file in animation_tweak.files) {
                values.Add( file.real_path.ToLower(), animation_tweak );
                values.Add( (animation_tweak.path+'/'+file.file_name).ToLower(), animation_tweak );
            }

            weapon_glow_tweak.active = Properties.Settings.Default.GlowTweak;
            foreach ( TweakFileInfo file in weapon_glow_tweak.files) {
                values.Add( file.real_path.ToLower(), weapon_glow_tweak );
                values.Add( (weapon_glow_tweak.path+'/'+file.file_name).ToLower(), weapon_glow_tweak );
            }

            ring_glow_tweak.active = Properties.Settings.Default.RingGlowTweak;
            foreach ( TweakFileInfo file in ring_glow_tweak.files) {
                values.Add( file.real_path.ToLower(), ring_glow_tweak );
                values.Add( (ring_glow_tweak.path+'/'+file.file_name).ToLower(), ring_glow_tweak );
            }

            floor_tweak.active = Properties.Settings.Default.FloorTweak;
            foreach ( TweakFileInfo file in floor_tweak.files) {
                values.Add( file.real_path.ToLower(), floor_tweak );
                values.Add( (floor_tweak.path+'/'+file.file_name).ToLower(), floor_tweak );
            }

            ts_tweak.active = Properties.Settings.Default.TSTweak;
            foreach ( TweakFileInfo file in ts_tweak.files) {
                values.Add( file.real_path.ToLower(), ts_tweak );
                values.Add( (ts_tweak.path+'/'+file.file_name).ToLower(), ts_tweak );
            }

            return values;
        }

        /// <summary>
        /// Swaps the two copies of each file: the tweak-folder copy goes to the live path and the
        /// live file goes into the tweak folder. The same call therefore turns a tweak both on and
        /// off, and only the saved flag records which side is live. For the camera tweak, inFile is
        /// &lt;cwd&gt;/scripts/lua/CameraConf.clu and outFile is
        /// &lt;cwd&gt;/tweaks/camera/CameraConf.clu. Files are handled one at a time, so an
        /// exception part-way through leaves earlier files of a multi-file tweak already swapped.
        /// </summary>
        private static void SwapTweakFiles(TweakInfo tweakInfo)
        {
            foreach ( TweakFileInfo file in tweakInfo.files ) {
                string inFile = Environment.CurrentDirectory+'/'+file.real_path;
                string outFile = Environment.CurrentDirectory+'/'+tweakInfo.path+'/'+file.file_name;

                // The tweak-folder copy is parked under outFile plus _d so the live file can take
                // its name.
                string resultFile = outFile+"_d";

                bool exists = File.Exists(outFile);
                if ( exists ) {
                    // If _d is taken, the loop tries _d0 to _d9 in turn. After ten tries
                    // resultFile is _d9 even if that file exists, and File.Move then throws
                    // IOException because the destination exists.
                    for (int x = 0; File.Exists(resultFile) && x < 10; x++) {
                        resultFile = outFile+"_d"+x;
                    }
                    File.Move( outFile, resultFile );
                }

                // A missing live file is skipped. If only the tweak copy exists, the net effect is
                // that it moves to the live path and the tweak folder is left without it. If
                // neither file exists, nothing happens.
                if ( File.Exists( inFile ) ) {
                    string dirFile = System.IO.Path.GetDirectoryName(outFile)!;
                    if ( !Directory.Exists(dirFile) ) {
                        Directory.CreateDirectory(dirFile);
                    }
                    File.Move( inFile, outFile );
                }

                // Uses the exists value captured before the moves, because outFile may now hold
                // the former live file.
                if ( exists ) {
                    string dirFile = System.IO.Path.GetDirectoryName(inFile)!;
                    if (!Directory.Exists(dirFile)) {
                        Directory.CreateDirectory(dirFile);
                    }
                    // Completes the swap by putting the parked tweak copy at the live path.
                    File.Move( resultFile, inFile );
                }
            }
        }

        /// <summary>
        /// The flag is set and saved after the swap, so a failed swap leaves it as it was.
        /// </summary>
        private void btn_AnimationTweakDW_Click(object sender, RoutedEventArgs e)
        {
            btn_AnimationTweakDW.Content = "SELECTED";
            btn_AnimationTweakDW.IsEnabled = false;
            btn_AnimationTweakVanilla.Content = "SELECT";
            btn_AnimationTweakVanilla.IsEnabled = true;
            // The swap has no direction of its own. The button states, driven by the saved flag,
            // keep clicks alternating so that each click reverses the previous swap.
            try {
                SwapTweakFiles( animation_tweak );
                Properties.Settings.Default.AnimationTweak = true;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully switched to the Animation Tweak!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }

        /// <summary>
        /// As in every handler, the buttons change before the swap and stay changed if it throws,
        /// while the setting keeps its old value.
        /// </summary>
        private void btn_AnimationTweakVanilla_Click(object sender, RoutedEventArgs e)
        {
            btn_AnimationTweakVanilla.Content = "SELECTED";
            btn_AnimationTweakVanilla.IsEnabled = false;
            btn_AnimationTweakDW.Content = "SELECT";
            btn_AnimationTweakDW.IsEnabled = true;
            try {
                SwapTweakFiles( animation_tweak );
                Properties.Settings.Default.AnimationTweak = false;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully switched to the Vanilla Animation!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }

        /// <summary>
        /// Clears GlowTweak; the constructor marks btn_NoGlow whenever the flag is false.
        /// </summary>
        private void btn_NoGlow_Click(object sender, RoutedEventArgs e)
        {
            btn_NoGlow.Content = "SELECTED";
            btn_NoGlow.IsEnabled = false;
            btn_WeaponGlowTweak.Content = "SELECT";
            btn_WeaponGlowTweak.IsEnabled = true;
            try {
                SwapTweakFiles( weapon_glow_tweak );
                Properties.Settings.Default.GlowTweak = false;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully switched to the Vanilla Glow!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }

        private void btn_WeaponGlowTweak_Click(object sender, RoutedEventArgs e)
        {
            btn_WeaponGlowTweak.Content = "SELECTED";
            btn_WeaponGlowTweak.IsEnabled = false;
            btn_NoGlow.Content = "SELECT";
            btn_NoGlow.IsEnabled = true;
            try {
                SwapTweakFiles( weapon_glow_tweak );
                Properties.Settings.Default.GlowTweak = true;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully switched to the No Weapon Glow!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }

        /// <summary>
        /// Setting RingGlowTweak to true here is what the constructor reads as the no-ring-glow
        /// choice.
        /// </summary>
        private void btn_NoRingGlow_Click(object sender, RoutedEventArgs e)
        {
            btn_NoRingGlow.Content = "SELECTED";
            btn_NoRingGlow.IsEnabled = false;
            btn_RingGlow.Content = "SELECT";
            btn_RingGlow.IsEnabled = true;
            try {
                SwapTweakFiles( ring_glow_tweak );
                Properties.Settings.Default.RingGlowTweak = true;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully switched to the No Ring Glow!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }

        private void btn_RingGlow_Click(object sender, RoutedEventArgs e)
        {
            btn_RingGlow.Content = "SELECTED";
            btn_RingGlow.IsEnabled = false;
            btn_NoRingGlow.Content = "SELECT";
            btn_NoRingGlow.IsEnabled = true;
            try {
                SwapTweakFiles( ring_glow_tweak );
                Properties.Settings.Default.RingGlowTweak = false;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully switched to the Vanilla Ring Glow!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }

        /// <summary>
        /// Stores false for the new floor, the reverse of the pairing the other tweaks use, which
        /// matches the constructor's floor block.
        /// </summary>
        private void btn_NewFloor_Click(object sender, RoutedEventArgs e)
        {
            btn_NewFloor.Content = "SELECTED";
            btn_NewFloor.IsEnabled = false;
            btn_OldFloor.Content = "SELECT";
            btn_OldFloor.IsEnabled = true;
            try {
                SwapTweakFiles(floor_tweak);
                Properties.Settings.Default.FloorTweak = false;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully switched to the New Floor!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }

        /// <summary>
        /// FloorTweak true records that the old floor files are live.
        /// </summary>
        private void btn_OldFloor_Click(object sender, RoutedEventArgs e)
        {
            btn_OldFloor.Content = "SELECTED";
            btn_OldFloor.IsEnabled = false;
            btn_NewFloor.Content = "SELECT";
            btn_NewFloor.IsEnabled = true;
            try {
                SwapTweakFiles(floor_tweak);
                Properties.Settings.Default.FloorTweak = true;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully switched to the Old Floor!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }

        /// <summary>
        /// Swaps both TS files, the .par and the .eff, in one call before saving TSTweak as true.
        /// </summary>
        private void btn_TS_enable_Click(object sender, RoutedEventArgs e)
        {
            btn_TS_enable.Content = "SELECTED";
            btn_TS_enable.IsEnabled = false;
            btn_TS_disable.Content = "SELECT";
            btn_TS_disable.IsEnabled = true;
            try {
                SwapTweakFiles(ts_tweak);
                Properties.Settings.Default.TSTweak = true;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully enabled TS Tweak!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }

        private void btn_TS_disable_Click(object sender, RoutedEventArgs e)
        {
            btn_TS_enable.Content = "SELECT";
            btn_TS_enable.IsEnabled = true;
            btn_TS_disable.Content = "SELECTED";
            btn_TS_disable.IsEnabled = false;
            try {
                SwapTweakFiles(ts_tweak);
                Properties.Settings.Default.TSTweak = false;
                Properties.Settings.Default.Save( );
                MessageBox.Show("You have sucessfully disabled TS Tweak!", "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception exc) {
                MessageBox.Show(exc.Message, "Launcher::Options", MessageBoxButton.OK, MessageBoxImage.Error);
                Dialog.Close();
            }
        }
    }
}
