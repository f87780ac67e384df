/*
 * Plays named sound effects whose settings are loaded once by Init, which must run before any
 * other call. The public PlayEffect overloads all end in PlayEffectInternal; the positional ones
 * work out pan and distance from the camera centre, and only when the current mode is MainGame.
 * Looping effects tied to a GameObject are kept in a shared list, so playing one again for the
 * same object only updates its pan and volume. StopEffect and StopAllSounds stop and dispose those
 * tracked instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework.Audio;

namespace platform_xna
{
    public class SoundManager
    {
        public enum SFX
        {
            MenuAccept,
            MenuCancel,
            MenuMove,
            TextType,
            PlayerShoot,
            PlayerJump,
            PlayerGetHit,
            PlayerDeath,
            ItemPickup,
            EnemyGetHit,
            EnemyImmune,
            Explosion,
            SnakeShoot,
            JumperJump,
            JumperLand,
            Achievement,
            KeyUnlock,
            AllCoinsCollected,
            /// <summary>
            /// Being placed after the 18 named effects, this equals 18.
            /// </summary>
            NumSoundEffects,

            Invalid = -1
        }

        /// <summary>
        /// A struct, but instance is a reference, so setting Pan or Volume through a list element
        /// reaches the real sound object.
        /// </summary>
        struct LoopingData
        {
            public string name;
            public GameObject src;
            public SoundEffectInstance instance;
        };

        private static Dictionary<string, SoundData> m_SoundEffects;

        private const float MaxSoundDistanceX = MainGame.SCREEN_WIDTH;
        private const float MaxSoundDistanceY = MainGame.SCREEN_HEIGHT;

        /// <summary>
        /// Only the list's starting capacity; it can grow past this.
        /// </summary>
        const int LoopingVectorSize = 30;

        private static List<LoopingData> m_LoopingData;

        private const float BaseDistanceVolumeAdjust = 0.25f;
        private static float MaxSoundDistance;

        public static void Init()
        {
            m_SoundEffects = new Dictionary<string, SoundData>();

            SoundDataArray sda = Game1.instance.Content.Load<SoundDataArray>("soundeffects");
            foreach (SoundData soundData in sda.array)
            {
                // Dictionary.Add throws if two entries share a name.
                m_SoundEffects.Add(soundData.name, soundData);
            }

            m_LoopingData = new List<LoopingData>(LoopingVectorSize);

            // The screen diagonal; ComputeVolume treats any distance beyond it as silent.
            MaxSoundDistance = (float)Math.Sqrt((MaxSoundDistanceX * MaxSoundDistanceX) +
                (MaxSoundDistanceY * MaxSoundDistanceY));
        }

        public static void PlayEffect(string name)
        {
            PlayEffectInternal(name, false, 0f, 0f, null);
        }

        public static void PlayEffect(string name, GameObject src)
        {
            // src must not be null, since its position is read directly.
            PlayEffect(name, src.m_X, src.m_Y, src);
        }

        public static void PlayEffect(string name, float x, float y)
        {
            PlayEffect(name, x, y, null);
        }

        private static void PlayEffect(string name, float x, float y, GameObject src)
        {
            GameMode mode = Game1.GetMode();

            if (mode is MainGame)
            {
                MainGame maingame = (MainGame)mode;

                // Middle of screen
                float centerx = maingame.GetRoom().GetCameraX() + 640.0f;
                float centery = maingame.GetRoom().GetCameraY() + 360.0f;

                // Distance from x, y to center of screen
                float distancex = centerx - x;
                float distancey = centery - y;
                float distance = (float)Math.Sqrt((distancex * distancex) + (distancey * distancey));

                // Calculate position value
                float posValue = (x - centerx) / 640.0f;

                // Max due to rounding just in case
                if (posValue > 1.0f)
                    posValue = 1.0f;
                else if (posValue < -1.0f)
                    posValue = -1.0f;

                PlayEffectInternal(name, true, posValue, distance, src);
            }
        }

        public static void PlayEffectInternal(string name, bool doPan, float panValue, float distance, GameObject src)
        {
            SoundData soundData;
            bool found = m_SoundEffects.TryGetValue(name, out soundData);

            if (false == found)
                return;

            // if this is a looping effect that's already playing on another object, just set pan/volume and return
            if (true == soundData.looping && src != null)
            {
                for (int i = 0; i < m_LoopingData.Count; i++)
                {
                    if (m_LoopingData[i].name == name && m_LoopingData[i].src == src)
                    {
                        if (false == GameState.StereoDisabled)
                        {
                            m_LoopingData[i].instance.Pan = panValue;
                        }
                        m_LoopingData[i].instance.Volume = ComputeVolume(soundData.volume, distance * soundData.distanceMult);
                        return;
                    }
                }
            }

            if (0 == soundData.effects.Length)
            {
                return;
            }

            SoundEffect data;
            if (1 == soundData.effects.Length)
            {
                data = soundData.effects[0];
            }
            else
            {
                // Picks one of several variants at random.
                int index = Utility.RandomNumber(0, soundData.effects.Length);
                data = soundData.effects[index];
            }

            float pitch = 0.0f;
            if (soundData.pitchChange)
            {
                // Pitch is drawn in thousandths: bounds -0.2 and 0.2 pass -200 and 200, then
                // divide by 1000.
                pitch = Utility.RandomNumber((int)(soundData.pitchMin * 1000), (int)(soundData.pitchMax * 1000)) / 1000.0f;
            }

            // A looping effect with no src goes through the branch below, which calls
            // SoundEffect.Play rather than creating a tracked looped instance.
            if (true == soundData.looping && src != null)
            {
                LoopingData newLoopingData = new LoopingData();
                newLoopingData.name = name;
                newLoopingData.src = src;
                newLoopingData.instance = data.CreateInstance();
                newLoopingData.instance.Volume = ComputeVolume(soundData.volume, distance * soundData.distanceMult);
                if (false == GameState.StereoDisabled)
                {
                    newLoopingData.instance.Pan = panValue;
                }
                newLoopingData.instance.Pitch = pitch;
                newLoopingData.instance.IsLooped = true;
                newLoopingData.instance.Play();

                m_LoopingData.Add(newLoopingData);
            }
            else
            {
                // Without panning, with stereo off, or for non-positional effects, the sound plays
                // at its base volume, centred, with no distance falloff.
                if (doPan && !GameState.StereoDisabled && soundData.positional)
                {
                    float volumeValue = ComputeVolume(soundData.volume, distance * soundData.distanceMult);
                    data.Play(volumeValue, pitch, panValue);
                }
                else
                {
                    data.Play(soundData.volume, pitch, 0.0f);
                }
            }
        }

        /// <summary>
        /// Returns an untracked instance that the caller must play and dispose; its volume ignores
        /// distance.
        /// </summary>
        public static SoundEffectInstance GetEffectInstance(string name)
        {
            SoundData soundData;
            bool found = m_SoundEffects.TryGetValue(name, out soundData);
            if (false == found)
            {
                return null;
            }

            if (0 == soundData.effects.Length)
            {
                return null;
            }

            SoundEffect data;
            if (1 == soundData.effects.Length)
            {
                data = soundData.effects[0];
            }
            else
            {
                int index = Utility.RandomNumber(0, soundData.effects.Length);
                data = soundData.effects[index];
            }

            float pitch = 0.0f;
            if (soundData.pitchChange)
            {
                pitch = Utility.RandomNumber((int)(soundData.pitchMin * 1000), (int)(soundData.pitchMax * 1000)) / 1000.0f;
            }

            SoundEffectInstance instance = data.CreateInstance();
            instance.Volume = soundData.volume;
            instance.Pitch = pitch;
            return instance;
        }

        public static void StopEffect(string name, GameObject src)
        {
            for (int i = 0; i < m_LoopingData.Count; i++)
            {
                if (m_LoopingData[i].name == name && m_LoopingData[i].src == src)
                {
                    m_LoopingData[i].instance.Stop();
                    m_LoopingData[i].instance.Dispose();
                    m_LoopingData.RemoveAt(i);
                    // Stops only the first match for this name and owner.
                    break;
                }
            }
        }

        public static void StopAllSounds(GameObject src)
        {
            for (int i = 0; i < m_LoopingData.Count; i++)
            {
                if (m_LoopingData[i].src == src)
                {
                    m_LoopingData[i].instance.Stop();
                    m_LoopingData[i].instance.Dispose();
                    m_LoopingData.RemoveAt(i);
                    // RemoveAt shifts later entries down, so the index steps back to check the one
                    // that moved in.
                    i--;
                }
            }
        }

        private static float ComputeVolume(float volume, float distance)
        {
            if (distance > MaxSoundDistance)
            {
                return 0f;
            }
            // With diagonal D: distance 0 gives 1.25, capped at 1; D/4 gives exactly 1; D/2 gives
            // 0.75; D gives 0.25; anything past D is silent.
            float distFactor = 1.0f - distance / MaxSoundDistance + BaseDistanceVolumeAdjust;
            if (distFactor > 1.0f)
            {
                distFactor = 1.0f;
            }
            return volume * distFactor;
        }
    }
}
