/*
 * Serialises the pipeline's level, animation, table, particle, sound and rumble data into compiled
 * content. Each writer names the runtime reader type and assembly that will read the data back.
 * Every array or list is written as a count followed by its items, and nested data (table rows,
 * frame chains, name lists) repeats this pattern. SettingsWriter reuses CSVWriter's table layout,
 * so settings and plain tables share a binary format.
 */
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

// One writer per runtime reader in ../src. Each writes exactly the fields its reader reads, in
// the same order and with the same types; change both sides together.
namespace AnimationDataTypes.Pipeline
{
    /// <summary>
    /// Writes the map size, then every tile cell, then the placed objects.
    /// </summary>
    [ContentTypeWriter]
    public class LevelWriter : ContentTypeWriter<LevelData>
    {
        protected override void Write(ContentWriter output, LevelData value)
        {
            output.Write(value.width);
            output.Write(value.height);
            // The cell count is written on its own and not derived from width and height, so the
            // reader gets the count from this value.
            output.Write(value.mapData.Length);
            for (int i = 0; i < value.mapData.Length; ++i) {
                output.Write(value.mapData[i].tile);
                // The collision value goes out as an int, so renumbering its enum changes the
                // meaning of content that is already built.
                output.Write((int)value.mapData[i].collision);
            }

            // Six fields per object, in a fixed order that the reader must follow.
            output.Write(value.objects.Length);
            for (int i = 0; i < value.objects.Length; ++i) {
                output.Write(value.objects[i].x);
                output.Write(value.objects[i].y);
                output.Write(value.objects[i].type);
                output.Write(value.objects[i].id);
                output.Write(value.objects[i].timer);
                output.Write(value.objects[i].settingsId);
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            // The string has the form "type, assembly"; renaming either the reader or its assembly
            // stops built content from loading.
            return "LevelReader, AnimationDataTypes";
        }
    }

    [ContentTypeWriter]
    public class AnimationWriter : ContentTypeWriter<AnimationDataTypes.AnimationData>
    {
        protected override void Write(ContentWriter output, AnimationDataTypes.AnimationData value)
        {
            // These are the images from the importer's image lines; a frame's image field is an
            // index into this list.
            output.Write(value.frames.Count);
            foreach (AnimationDataTypes.Image image in value.frames) {
                output.Write(image.name);
                output.Write(image.filename);
            }

            output.Write(value.animations.Count);
            foreach (AnimationDataTypes.Anim anim in value.animations) {
                output.Write(anim.name);
                output.Write(anim.loop);
                output.Write(anim.loopFrame);
                // This counts only the top-level frames of an animation. Frames chained with
                // +frame are not counted; each follows its parent inline.
                output.Write(anim.frames.Count);
                foreach (AnimationDataTypes.Frame frame in anim.frames) {
                    WriteFrame(output, frame);
                }
            }
        }

        // The reader reads a frame, then a bool; true means the chained frame follows at once.
        private void WriteFrame(ContentWriter output, AnimationDataTypes.Frame frame)
        {
            output.Write(frame.x);
            output.Write(frame.y);
            output.Write(frame.time);
            output.Write(frame.timeVariance);
            output.Write(frame.image);
            output.Write(frame.vflipY);
            output.Write(frame.hflipX);

            // The fields after the offsets give the frame's rotation, pivot, depth and flips, and
            // they keep the importer's defaults when a line left them off.
            output.Write(frame.rotation);
            output.Write(frame.hasRotatePoint);
            output.Write(frame.rotateX);
            output.Write(frame.rotateY);
            output.Write(frame.depth);
            output.Write(frame.vflip);
            output.Write(frame.hflip);

            output.Write(frame.next != null);
            if (frame.next != null) {
                // The chain is written by recursion, so a frame with two chained frames comes out
                // as frame, true, frame, true, frame, false.
                WriteFrame(output, frame.next);
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "AnimationReader, AnimationDataTypes";
        }
    }

    [ContentTypeWriter]
    public class CSVWriter : ContentTypeWriter<CSVData>
    {
        protected override void Write(ContentWriter output, CSVData value)
        {
            WriteTable(output, value);
        }

        // Shared with SettingsWriter: the two readers read the same layout.
        public static void WriteTable(ContentWriter output, CSVData value)
        {
            // The header count comes first, so the reader knows how many names follow before the
            // rows start.
            output.Write(value.headers.Count);
            foreach (string header in value.headers) {
                output.Write(header);
            }

            // Rows are not padded here, so a plain CSV table can hold rows of different lengths.
            output.Write(value.values.Count);
            foreach (var row in value.values) {
                // Each row carries its own column count.
                output.Write(row.Count);
                foreach (string cell in row) {
                    output.Write(cell);
                }
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "CSVReader, AnimationDataTypes";
        }
    }

    [ContentTypeWriter]
    public class SettingsWriter : ContentTypeWriter<ProcessedSettingsData>
    {
        protected override void Write(ContentWriter output, ProcessedSettingsData value)
        {
            // The table was already padded by SettingsProcessor, so every row holds as many cells
            // as there are headers.
            CSVWriter.WriteTable(output, value.data);
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "SettingsReader, AnimationDataTypes";
        }
    }

    [ContentTypeWriter]
    public class ParticleWriter : ContentTypeWriter<ParticleSettingsArray>
    {
        protected override void Write(ContentWriter output, ParticleSettingsArray value)
        {
            // Each particle is written as nine fixed fields and then its image-name list.
            output.Write(value.array.Length);
            foreach (ParticleSettings particle in value.array) {
                output.Write(particle.name);
                output.Write(particle.lifeSpan);
                output.Write(particle.particlesPerFrame);
                output.Write(particle.xVelScale);
                output.Write(particle.yVelScale);
                output.Write(particle.randomFlip);
                output.Write(particle.randomScatter);
                output.Write(particle.depth);
                output.Write(particle.emitTime);
                // Names relative to Sprite/Particles/; the reader adds the folder.
                output.Write(particle.imageNames.Length);
                foreach (string imageName in particle.imageNames) {
                    output.Write(imageName);
                }
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "ParticleReader, AnimationDataTypes";
        }
    }

    [ContentTypeWriter]
    public class SoundDataWriter : ContentTypeWriter<SoundDataArray>
    {
        protected override void Write(ContentWriter output, SoundDataArray value)
        {
            output.Write(value.array.Length);
            foreach (SoundData sound in value.array) {
                output.Write(sound.name);
                output.Write(sound.positional);
                output.Write(sound.looping);
                // pitchChange is a bool, written before the float fields that follow it.
                output.Write(sound.pitchChange);
                output.Write(sound.volume);
                output.Write(sound.distanceMult);
                output.Write(sound.pitchMin);
                output.Write(sound.pitchMax);
                // Names relative to SFX/; the reader adds the folder.
                output.Write(sound.filenames.Length);
                foreach (string filename in sound.filenames) {
                    output.Write(filename);
                }
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "SoundDataReader, AnimationDataTypes";
        }
    }

    [ContentTypeWriter]
    public class RumbleDataWriter : ContentTypeWriter<RumbleDataArray>
    {
        protected override void Write(ContentWriter output, RumbleDataArray value)
        {
            // Each entry is a name, two motor strengths and a duration.
            output.Write(value.array.Length);
            foreach (RumbleData rumble in value.array) {
                output.Write(rumble.name);
                output.Write(rumble.leftMotor);
                output.Write(rumble.rightMotor);
                output.Write(rumble.time);
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "RumbleDataReader, AnimationDataTypes";
        }
    }
}
