using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework.Content.Pipeline;

// Processors that turn an imported .csv (CSVData) into the game's table types. Columns are found
// by header name, so their order in the file does not matter; extra columns are ignored. Numbers
// use '.' as the decimal mark. Booleans are true/false (also 1/0, yes/no). Lists (images, files)
// are separated by spaces. Row numbers in error messages count the rows after the header row,
// not file lines.
namespace AnimationDataTypes.Pipeline
{
    // Every row gets as many values as the header row, padded with "", so every key exists in
    // every SettingsData dictionary at runtime.
    [ContentProcessor(DisplayName = "Settings Processor")]
    public class SettingsProcessor : ContentProcessor<CSVData, ProcessedSettingsData>
    {
        public override ProcessedSettingsData Process(CSVData input, ContentProcessorContext context)
        {
            for (int i = 0; i < input.values.Count; ++i) {
                List<string> row = input.values[i];
                // A trailing comma gives an empty extra value; drop those, but not real ones.
                while (row.Count > input.headers.Count && row[row.Count - 1].Length == 0) {
                    row.RemoveAt(row.Count - 1);
                }
                while (row.Count < input.headers.Count) {
                    row.Add("");
                }
            }

            ProcessedSettingsData data;
            data.data = input;
            return data;
        }
    }

    // Columns: name,lifeSpan,particlesPerFrame,xVelScale,yVelScale,randomFlip,randomScatter,depth,emitTime,images
    // images are names under Sprite/Particles/, e.g. "spark dot" loads Sprite/Particles/spark and
    // Sprite/Particles/dot.
    [ContentProcessor(DisplayName = "Particle Processor")]
    public class ParticleProcessor : ContentProcessor<CSVData, ParticleSettingsArray>
    {
        public override ParticleSettingsArray Process(CSVData input, ContentProcessorContext context)
        {
            CsvTable table = new CsvTable(input, context);
            ParticleSettingsArray particles;
            particles.array = new ParticleSettings[input.values.Count];
            for (int i = 0; i < input.values.Count; ++i) {
                ParticleSettings particle = new ParticleSettings();
                particle.name = table.GetString(i, "name");
                particle.lifeSpan = table.GetInt(i, "lifeSpan");
                particle.particlesPerFrame = table.GetFloat(i, "particlesPerFrame");
                particle.xVelScale = table.GetFloat(i, "xVelScale");
                particle.yVelScale = table.GetFloat(i, "yVelScale");
                particle.randomFlip = table.GetBool(i, "randomFlip");
                particle.randomScatter = table.GetBool(i, "randomScatter");
                particle.depth = table.GetFloat(i, "depth");
                particle.emitTime = table.GetInt(i, "emitTime");
                particle.imageNames = table.GetList(i, "images");
                particles.array[i] = particle;
            }
            return particles;
        }
    }

    // Columns: name,positional,looping,pitchChange,volume,distanceMult,pitchMin,pitchMax,files
    // files are names under SFX/, e.g. "jump1 jump2" loads SFX/jump1 and SFX/jump2.
    [ContentProcessor(DisplayName = "Sound Processor")]
    public class SoundProcessor : ContentProcessor<CSVData, SoundDataArray>
    {
        public override SoundDataArray Process(CSVData input, ContentProcessorContext context)
        {
            CsvTable table = new CsvTable(input, context);
            SoundDataArray sounds;
            sounds.array = new SoundData[input.values.Count];
            for (int i = 0; i < input.values.Count; ++i) {
                SoundData sound = new SoundData();
                sound.name = table.GetString(i, "name");
                sound.positional = table.GetBool(i, "positional");
                sound.looping = table.GetBool(i, "looping");
                sound.pitchChange = table.GetBool(i, "pitchChange");
                sound.volume = table.GetFloat(i, "volume");
                sound.distanceMult = table.GetFloat(i, "distanceMult");
                sound.pitchMin = table.GetFloat(i, "pitchMin");
                sound.pitchMax = table.GetFloat(i, "pitchMax");
                sound.filenames = table.GetList(i, "files");
                sounds.array[i] = sound;
            }
            return sounds;
        }
    }

    // Columns: name,leftMotor,rightMotor,time (time in frames)
    [ContentProcessor(DisplayName = "Rumble Processor")]
    public class RumbleProcessor : ContentProcessor<CSVData, RumbleDataArray>
    {
        public override RumbleDataArray Process(CSVData input, ContentProcessorContext context)
        {
            CsvTable table = new CsvTable(input, context);
            RumbleDataArray rumbles;
            rumbles.array = new RumbleData[input.values.Count];
            for (int i = 0; i < input.values.Count; ++i) {
                RumbleData rumble = new RumbleData();
                rumble.name = table.GetString(i, "name");
                rumble.leftMotor = table.GetFloat(i, "leftMotor");
                rumble.rightMotor = table.GetFloat(i, "rightMotor");
                rumble.time = table.GetInt(i, "time");
                rumbles.array[i] = rumble;
            }
            return rumbles;
        }
    }

    // Looks values up by header name and parses them; a bad value throws with its row and column.
    internal class CsvTable
    {
        private CSVData m_Data;
        private ContentProcessorContext m_Context;

        public CsvTable(CSVData data, ContentProcessorContext context)
        {
            m_Data = data;
            m_Context = context;
        }

        public string GetString(int row, string column)
        {
            int index = m_Data.headers.IndexOf(column);
            if (index < 0) {
                throw new InvalidContentException("no column '" + column + "' in the header row", m_Context.SourceIdentity);
            }
            if (index >= m_Data.values[row].Count) {
                Fail(row, column, "value missing");
            }
            return m_Data.values[row][index];
        }

        public int GetInt(int row, string column)
        {
            int value;
            if (!int.TryParse(GetString(row, column), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
                Fail(row, column, "'" + GetString(row, column) + "' is not an integer");
            }
            return value;
        }

        public float GetFloat(int row, string column)
        {
            float value;
            if (!float.TryParse(GetString(row, column), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) {
                Fail(row, column, "'" + GetString(row, column) + "' is not a number");
            }
            return value;
        }

        public bool GetBool(int row, string column)
        {
            switch (GetString(row, column).ToLowerInvariant()) {
                case "true": case "1": case "yes": return true;
                case "false": case "0": case "no": return false;
            }
            Fail(row, column, "'" + GetString(row, column) + "' is not true or false");
            return false;
        }

        public string[] GetList(int row, string column)
        {
            return GetString(row, column).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void Fail(int row, string column, string message)
        {
            throw new InvalidContentException("row " + (row + 1) + ", column " + column + ": " + message, m_Context.SourceIdentity);
        }
    }
}
