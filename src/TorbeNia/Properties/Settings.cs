/*
 * Holds six per-user yes-or-no graphic tweak choices through ApplicationSettingsBase. That base
 * class looks each setting up by the string key its property passes, so each key must match its
 * property name. A value set here is written to the user's settings only when Save is called on
 * Default.
 */
using System.Configuration;

namespace TorbeNia.Properties
{
    /// <summary>
    /// The user's graphic tweak choices, saved per user. Each is False until the user picks it.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one instance so that calls from several threads are serialized,
        /// and Default hands out that shared wrapper.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AnimationTweak
        {
            // The cast holds because the setting's type is taken from the bool property, with the
            // "False" default used until a value is stored.
            get { return (bool)this["AnimationTweak"]; }
            set { this["AnimationTweak"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool GlowTweak
        {
            get { return (bool)this["GlowTweak"]; }
            set { this["GlowTweak"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool RingGlowTweak
        {
            get { return (bool)this["RingGlowTweak"]; }
            set { this["RingGlowTweak"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool FloorTweak
        {
            get { return (bool)this["FloorTweak"]; }
            set { this["FloorTweak"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TSTweak
        {
            get { return (bool)this["TSTweak"]; }
            set { this["TSTweak"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CameraTweak
        {
            get { return (bool)this["CameraTweak"]; }
            set { this["CameraTweak"] = value; }
        }
    }
}
