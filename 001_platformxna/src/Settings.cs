/*
 * Holds object options loaded from a content file. The root instance maps each settings_id to a
 * child Settings, and each child wraps one string-to-string dictionary that game objects read
 * through the indexer or the TryParse helpers. A root has no m_Settings and a child has no
 * m_Objects, so each method works on only one of the two kinds.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using System.Globalization;

namespace platform_xna
{
    public class Settings
    {
        Dictionary<int, Settings> m_Objects;
        Dictionary<string, string> m_Settings;

        public Settings(string filename)
        {
            SettingsData settings = Game1.instance.Content.Load<SettingsData>(filename);

            m_Objects = new Dictionary<int, Settings>();

            foreach (Dictionary<string, string> set in settings.data)
            {
                // Every entry needs a settings_id that int.Parse accepts, and a repeated id makes
                // Dictionary.Add throw.
                int id = int.Parse(set["settings_id"]);
                m_Objects.Add(id, new Settings(set));
            }
        }

        public Settings GetSettings(int id)
        {
            // Id 400 is looked up as 100; an id not in the file throws KeyNotFoundException.
            if (id == 400)
            {
                id = 100;
            }
            return m_Objects[id];
        }

        Settings(Dictionary<string, string> settings)
        {
            m_Settings = settings;
        }

        public Boolean TryParseFloat(string field, out float value)
        {
            value = 0.0f;

            if (field == null)
            {
                return false;
            }
            if (field.Length == 0)
            {
                return false;
            }

            // The field must exist, because the dictionary indexer throws KeyNotFoundException for
            // an absent key. Only null, empty or unparseable values return false.
            string str = m_Settings[field];
            if (str == null)
            {
                return false;
            }
            if (str.Length == 0)
            {
                return false;
            }
            // Only a digit or '-' may start the value, so "+2" or ".5" return false while "-0.5"
            // parses. InvariantCulture reads '.' as the decimal point in any locale.
            if (!char.IsNumber(str, 0) && str[0] != '-')
            {
                return false;
            }

            try
            {
                value = float.Parse(str, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Boolean TryParseInt(string field, out int value)
        {
            value = 0;

            if (field == null)
            {
                return false;
            }
            if (field.Length == 0)
            {
                return false;
            }

            string str = m_Settings[field];
            if (str == null)
            {
                return false;
            }
            if (str.Length == 0)
            {
                return false;
            }
            if (!char.IsNumber(str, 0) && str[0] != '-')
            {
                return false;
            }

            try
            {
                // Unlike the float version, this parse uses the current culture. An overflow or a
                // fraction such as "1.5" lands in the catch and returns false.
                value = int.Parse(str);
                return true;
            }
            catch
            {
                return false;
            }

        }

        public Boolean TryParseBool(string field, out bool value)
        {
            value = false;

            if (field == null)
            {
                return false;
            }
            if (field.Length == 0)
            {
                return false;
            }

            string str = m_Settings[field];
            if (str == null)
            {
                return false;
            }
            if (str.Length == 0)
            {
                return false;
            }

            try
            {
                // bool.Parse accepts "true" or "false" in any letter case, so "1" or "yes" return
                // false.
                value = bool.Parse(str);
                return true;
            }
            catch
            {
                return false;
            }
        }
    
        public string GetField(string field)
        {
            return m_Settings[field];
        }
    
        /// <summary>
        /// Returns null for a missing key instead of throwing, so callers can compare against
        /// option strings without checking first.
        /// </summary>
        public string this[string index]
        {
            get
            {
                string setting;
                m_Settings.TryGetValue(index, out setting);
                return setting;
            }
        }

        /// <summary>
        /// Returns the live map held by this root, not a copy.
        /// </summary>
        public Dictionary<int, Settings> GetObjects()
        {
            return m_Objects;
        }
    }
}
