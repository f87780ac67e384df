/*
 * Defines the data shapes for levels, particle effects, sprite animations, sounds and CSV tables,
 * with a ContentTypeReader for each that rebuilds them from compiled content. Every reader follows
 * the same pattern: it reads an Int32 count, allocates an array or list of that size, and then
 * fills each element field by field, so the read order must match the order the content was
 * written in. The particle, animation and sound readers also load the textures or sound effects
 * they refer to through the reader's ContentManager while reading, so those assets must exist
 * under the built paths. The readers share no state, and each call builds a new result without
 * using the existing instance.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using AnimationDataTypes;

/// <summary>
/// Values are read as raw Int32 and cast, so numbers map by position, from 0 for None to 4 for
/// Spike. The cast does not reject other numbers.
/// </summary>
public enum CollisionType {
    None,
    Wall,
    DiagonalUpRight,
    DiagonalDownRight,
    Spike
}
/// <summary>
/// One map cell: the tile value, read as a UInt32, and its collision kind.
/// </summary>
public struct GridCell
{
    public uint tile;
    public CollisionType collision;
}
/// <summary>
/// An object placed in a level. Each field is filled from one Int32, in the order declared here.
/// </summary>
public struct LevelObject {
    public int x;
    public int y;
    public int type;
    public int id;
    public int timer;
    public int settingsId;
}
/// <summary>
/// Holds a level's size, its grid cells and its placed objects, as filled by LevelReader.
/// </summary>
public class LevelData
{
    public int width;
    public int height;
    public GridCell[] mapData;
    public LevelObject[] objects;

    public LevelData() {}
    /// <summary>
    /// Builds new arrays instead of sharing the source's. GridCell and LevelObject are structs, so
    /// each element assignment copies the value, and later edits to the copy's cells or objects
    /// leave src unchanged. src and both of its arrays must be non-null.
    /// </summary>
    public LevelData(LevelData src) {
        width = src.width;
        height = src.height;
        mapData = new GridCell[src.mapData.Length];
        for (int i = 0; i < src.mapData.Length; ++i) {
            mapData[i] = src.mapData[i];
        }
        objects = new LevelObject[src.objects.Length];
        for (int i = 0; i < src.objects.Length; ++i) {
            objects[i] = src.objects[i];
        }
    }
};
public class LevelReader : ContentTypeReader<LevelData>
{
    /// <summary>
    /// Reads the width, the height and a cell count, then one UInt32 tile and one Int32 collision
    /// per cell. It then reads an object count and six Int32 fields per object. The cell count
    /// comes from the stream rather than from width*height, and nothing here checks that they
    /// agree.
    /// </summary>
    protected override LevelData Read(ContentReader input, LevelData existingInstance)
    {
        LevelData level = new LevelData();
        level.width = input.ReadInt32();
        level.height = input.ReadInt32();
        int numGridCells = input.ReadInt32();
        level.mapData = new GridCell[numGridCells];
        for (int i = 0; i < numGridCells; ++i) {
            level.mapData[i].tile = input.ReadUInt32();
            level.mapData[i].collision = (CollisionType)input.ReadInt32();
        }

        int numObjects = input.ReadInt32();
        level.objects = new LevelObject[numObjects];
        for (int i = 0; i < numObjects; ++i) {
            level.objects[i].x = input.ReadInt32();
            level.objects[i].y = input.ReadInt32();
            level.objects[i].type = input.ReadInt32();
            level.objects[i].id = input.ReadInt32();
            level.objects[i].timer = input.ReadInt32();
            level.objects[i].settingsId = input.ReadInt32();
        }
        return level;
    }
}
/// <summary>
/// Lets a whole list of particle settings be the single result of one content asset.
/// </summary>
public struct ParticleSettingsArray
{
    public ParticleSettings[] array;
}

public class ParticleSettings
{
    public string name;
    public int lifeSpan;
    public float particlesPerFrame;
    public float xVelScale;
    public float yVelScale;
    public bool randomFlip;
    public bool randomScatter;
    public float depth;
    public int emitTime;
    public string[] imageNames;
    public Texture2D[] images;
}
public class ParticleReader : ContentTypeReader<ParticleSettingsArray>
{
    /// <summary>
    /// For each record, every image name is prefixed with "Sprite/Particles/" and loaded as a
    /// Texture2D at once, so images holds loaded textures in stream order. For example, "spark"
    /// loads "Sprite/Particles/spark". An image count of zero leaves images as an empty array.
    /// </summary>
    protected override ParticleSettingsArray Read(ContentReader input, ParticleSettingsArray existingInstance)
    {
        ParticleSettingsArray particles;
        particles.array = null;

        int numParticles = input.ReadInt32();
        particles.array = new ParticleSettings[numParticles];
        for (int i = 0; i < numParticles; ++i)
        {
            ParticleSettings particle = new ParticleSettings();
            particle.name = input.ReadString();
            string.Intern(particle.name);
            particle.lifeSpan = input.ReadInt32();
            particle.particlesPerFrame = input.ReadSingle();
            particle.xVelScale = input.ReadSingle();
            particle.yVelScale = input.ReadSingle();
            particle.randomFlip = input.ReadBoolean();
            particle.randomScatter = input.ReadBoolean();
            particle.depth = input.ReadSingle();
            particle.emitTime = input.ReadInt32();
            int numParticleImages = input.ReadInt32();
            particle.images = new Texture2D[numParticleImages];
            for (int j = 0; j < numParticleImages; ++j)
            {
                string path = "Sprite/Particles/" + input.ReadString();
                particle.images[j] = input.ContentManager.Load<Texture2D>(path);
            }
            particles.array[i] = particle;
        }
        return particles;
    }
}

namespace AnimationDataTypes {
    /// <summary>
    /// A named texture entry. Its filename is passed as the asset name when the image is loaded.
    /// </summary>
    public class Image {
	    public string name;
	    public string filename;
	    public Texture2D image;
    }

    /// <summary>
    /// One animation frame. next points to a further Frame read directly after this one, forming a
    /// chain that ends at null.
    /// </summary>
    public class Frame {
	    public int x;
	    public int y;
	    public int time;
	    public int timeVariance;
	    public int image;
	    public int vflipY;
	    public int hflipX;
	    public float rotation;
	    public bool hasRotatePoint;
	    public float rotateX;
	    public float rotateY;
	    public float depth;
	    public bool vflip;
	    public bool hflip;
	    public Frame next;
    }

    public class Anim {
	    public string name;
	    public bool loop;
	    public int loopFrame;
	    public List<Frame> frames;
    }

    public class AnimationData {
	    public List<Image> frames;
	    public List<Anim> animations;
    }
} // namespace AnimationDataTypes

/// <summary>
/// Reads the image table first. Then, for each animation, it reads the name, the loop flag, the
/// loop frame and the list of frames.
/// </summary>
public class AnimationReader : ContentTypeReader<AnimationDataTypes.AnimationData> {
    protected override AnimationDataTypes.AnimationData Read(ContentReader input, AnimationDataTypes.AnimationData existingInstance)
    {
        AnimationDataTypes.AnimationData data = new AnimationDataTypes.AnimationData();
        int numFrames = input.ReadInt32();
        data.frames = new List<AnimationDataTypes.Image>(numFrames);
        for (int i = 0; i < numFrames; ++i) {
            AnimationDataTypes.Image image = new AnimationDataTypes.Image();
            image.name = input.ReadString();
            image.filename = input.ReadString();
            // The filename goes to Load unchanged, with no folder prefix, unlike in the particle
            // and sound readers.
            image.image = input.ContentManager.Load<Texture2D>(image.filename);

            data.frames.Add(image);
        }

        int numAnimations = input.ReadInt32();
        data.animations = new List<AnimationDataTypes.Anim>(numAnimations);
        for (int i = 0; i < numAnimations; ++i) {
            AnimationDataTypes.Anim anim = new AnimationDataTypes.Anim();
            anim.name = input.ReadString();
            anim.loop = input.ReadBoolean();
            anim.loopFrame = input.ReadInt32();

            int numAnimFrames = input.ReadInt32();
            anim.frames = new List<AnimationDataTypes.Frame>(numAnimFrames);
            for (int j = 0; j < numAnimFrames; ++j) {
                // Each entry added here is the head of a frame chain. ReadFrame consumes the whole
                // chain before the next entry is read.
                anim.frames.Add(ReadFrame(input));
            }

            data.animations.Add(anim);
        }
        return data;
    }

    /// <summary>
    /// Reads seven Int32s, one Single, one Boolean, three Singles and two Booleans, in that order,
    /// and then a Boolean flag that says whether another frame follows.
    /// </summary>
    private AnimationDataTypes.Frame ReadFrame(ContentReader input) {
        AnimationDataTypes.Frame frame = new AnimationDataTypes.Frame();
        frame.x = input.ReadInt32();
        frame.y = input.ReadInt32();
        frame.time = input.ReadInt32();
        frame.timeVariance = input.ReadInt32();
        frame.image = input.ReadInt32();
        frame.vflipY = input.ReadInt32();
        frame.hflipX = input.ReadInt32();

        frame.rotation = input.ReadSingle();
        frame.hasRotatePoint = input.ReadBoolean();
        frame.rotateX = input.ReadSingle();
        frame.rotateY = input.ReadSingle();
        frame.depth = input.ReadSingle();
        frame.vflip = input.ReadBoolean();
        frame.hflip = input.ReadBoolean();

        // When the flag is true, the next frame follows at once in the stream and is read by
        // recursion. A chain of n linked frames therefore uses n nested calls; for example, flags
        // true, true, false give a chain of three frames.
        bool hasNext = input.ReadBoolean();
        if (hasNext) {
            frame.next = ReadFrame(input);
        }

        return frame;
    }
}

public struct SoundDataArray {
    public SoundData[] array;
}

public class SoundData {

    public string name;
    public bool positional;
    public bool looping;
    public bool pitchChange;
    public float volume;
    public float distanceMult;
    public float pitchMin;
    public float pitchMax;
    public string[] filenames;
    public SoundEffect[] effects;
}

public class SoundDataReader : ContentTypeReader<SoundDataArray>
{
    /// <summary>
    /// Works like ParticleReader. Each entry's clip names get an "SFX/" prefix and load as
    /// SoundEffect, so "jump" loads "SFX/jump". A clip count of zero leaves effects empty.
    /// </summary>
    protected override SoundDataArray Read(ContentReader input, SoundDataArray existingInstance)
    {
        SoundDataArray soundData;
        soundData.array = null;

        // Read in all sound data
        int numSoundData = input.ReadInt32();
        soundData.array = new SoundData[numSoundData];
        for (int i = 0; i < numSoundData; ++i) {
            SoundData sound = new SoundData();
            sound.name = input.ReadString();
            string.Intern(sound.name);
            sound.positional = input.ReadBoolean();
            sound.looping = input.ReadBoolean();
            sound.pitchChange = input.ReadBoolean();
            sound.volume = input.ReadSingle();
            sound.distanceMult = input.ReadSingle();
            sound.pitchMin = input.ReadSingle();
            sound.pitchMax = input.ReadSingle();
            int numSounds = input.ReadInt32();
            sound.effects = new SoundEffect[numSounds];
            for (int j = 0; j < numSounds; ++j) {
                string filename = "SFX/" + input.ReadString();
                sound.effects[j] = input.ContentManager.Load<SoundEffect>(filename);
            }
            soundData.array[i] = sound;
        }

        return soundData;
    }
}

    /// <summary>
    /// A parsed table: headers holds the column names, and values holds rows of cell strings whose
    /// positions line up with headers.
    /// </summary>
    public struct CSVData {
        public List<string> headers;
        public List<List<string>> values;

        /// <summary>
        /// Scans headers for the first exact, case-sensitive match and returns that column's cell
        /// in the given row. It returns null when no header matches. A row index out of range, or a
        /// row too short for the matched column, throws.
        /// </summary>
        public string GetData(int row, string column) {
            for (int i = 0; i < headers.Count; ++i) {
                if (headers[i] == column) {
                    return values[row][i];
                }
            }

            return null;
        }
    }

    public class CSVReader : ContentTypeReader<CSVData>
    {
        protected override CSVData Read(ContentReader input, CSVData existingInstance)
        {
            CSVData data;
            data.headers = null;
            data.values = null;

            int numColumns = input.ReadInt32();
            data.headers = new List<string>(numColumns);
            for (int i = 0; i < numColumns; ++i) {
                data.headers.Add(input.ReadString());
            }

            int numRows = input.ReadInt32();
            data.values = new List<List<string>>(numRows);
            for (int i = 0; i < numRows; ++i) {
                // Each row carries its own column count, which can differ from the header count,
                // so rows can be shorter or longer than headers.
                numColumns = input.ReadInt32();
                var row = new List<string>(numColumns);
                for (int j = 0; j < numColumns; ++j) {
                    row.Add(input.ReadString());
                }
                data.values.Add(row);
            }

            return data;
        }
    }
