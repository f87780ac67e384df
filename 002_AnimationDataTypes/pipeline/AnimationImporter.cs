using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;

// A .anim text file, one item a line, values separated by spaces. Empty lines and lines starting
// with '#' are skipped.
//
//   image <name> <filename>
//       One image; images are numbered 0, 1, 2... in file order. filename is the asset name the
//       game loads as it is, e.g. Sprite/placeholder (no folder is added).
//   anim <name> <loop> <loopFrame>
//       Starts an animation. loop is true or false; loopFrame is the frame index it loops back to.
//   frame <image> <time> [x y [timeVariance vflipY hflipX rotation hasRotatePoint rotateX rotateY depth vflip hflip]]
//       Adds a frame to the current animation. image is an image number; the frame is shown for
//       time + 1 ticks (plus 0..timeVariance more at random). x y are the pixel offset from the
//       object's position. vflipY / hflipX are the offsets used instead of y / x when the
//       sprite is drawn flipped. rotation is in radians; with hasRotatePoint true it turns
//       around (rotateX, rotateY) in the image, else around the image centre. depth is the
//       layer depth, negative meaning the object's own depth. vflip / hflip flip this frame.
//   +frame <same values as frame>
//       Chains an extra image onto the frame just before (its next); it is drawn together with
//       that frame, e.g. a second part of the sprite. Several +frame lines make a longer chain.
//       Only the first frame's time counts; a chained frame's time is stored but not used.
//
// Values left off the end take defaults that draw a plain still image: x y timeVariance rotation
// rotateX rotateY 0, hasRotatePoint vflip hflip false, hflipX = x and vflipY = y (a flipped
// sprite stays in place), depth -1 (use the object's depth, as set by the game).
//
//   image idle Sprite/placeholder
//   anim idle true 0
//   frame 0 10 -16 -32
namespace AnimationDataTypes.Pipeline
{
    [ContentImporter(".anim", DisplayName = "Animation Importer", DefaultProcessor = "PassThroughProcessor")]
    public class AnimationImporter : LineImporter<AnimationDataTypes.AnimationData>
    {
        public override AnimationDataTypes.AnimationData Import(string filename, ContentImporterContext context)
        {
            m_Filename = filename;
            AnimationDataTypes.AnimationData data = new AnimationDataTypes.AnimationData();
            data.frames = new List<AnimationDataTypes.Image>();
            data.animations = new List<AnimationDataTypes.Anim>();

            AnimationDataTypes.Anim anim = null;
            AnimationDataTypes.Frame lastFrame = null;

            string[] lines = File.ReadAllLines(filename);
            for (m_LineNumber = 1; m_LineNumber <= lines.Length; ++m_LineNumber) {
                string line = lines[m_LineNumber - 1].Trim();
                if (line.Length == 0 || line.StartsWith("#")) {
                    continue;
                }
                string[] words = Split(line);

                if (words[0] == "image") {
                    if (words.Length != 3) {
                        Fail("expected: image <name> <filename>");
                    }
                    AnimationDataTypes.Image image = new AnimationDataTypes.Image();
                    image.name = words[1];
                    image.filename = words[2];
                    data.frames.Add(image);
                } else if (words[0] == "anim") {
                    if (words.Length != 4) {
                        Fail("expected: anim <name> <loop true|false> <loopFrame>");
                    }
                    anim = new AnimationDataTypes.Anim();
                    anim.name = words[1];
                    anim.loop = ParseBool(words[2]);
                    anim.loopFrame = ParseInt(words[3]);
                    anim.frames = new List<AnimationDataTypes.Frame>();
                    data.animations.Add(anim);
                    lastFrame = null;
                } else if (words[0] == "frame" || words[0] == "+frame") {
                    if (anim == null) {
                        Fail("frame before the first anim line");
                    }
                    if (words.Length < 3 || words.Length > 15) {
                        Fail("expected: frame <image> <time> [x y [timeVariance vflipY hflipX rotation hasRotatePoint rotateX rotateY depth vflip hflip]]");
                    }
                    AnimationDataTypes.Frame frame = ParseFrame(words);
                    if (words[0] == "frame") {
                        anim.frames.Add(frame);
                    } else {
                        if (lastFrame == null) {
                            Fail("+frame with no frame before it in this anim");
                        }
                        lastFrame.next = frame;
                    }
                    lastFrame = frame;
                } else {
                    Fail("unknown line '" + words[0] + "' (expected image, anim, frame or +frame)");
                }
            }

            return data;
        }

        private AnimationDataTypes.Frame ParseFrame(string[] words)
        {
            AnimationDataTypes.Frame frame = new AnimationDataTypes.Frame();
            frame.image = ParseInt(words[1]);
            frame.time = ParseInt(words[2]);
            frame.x = words.Length > 3 ? ParseInt(words[3]) : 0;
            frame.y = words.Length > 4 ? ParseInt(words[4]) : 0;
            frame.timeVariance = words.Length > 5 ? ParseInt(words[5]) : 0;
            frame.vflipY = words.Length > 6 ? ParseInt(words[6]) : frame.y;
            frame.hflipX = words.Length > 7 ? ParseInt(words[7]) : frame.x;
            frame.rotation = words.Length > 8 ? ParseFloat(words[8]) : 0.0f;
            frame.hasRotatePoint = words.Length > 9 ? ParseBool(words[9]) : false;
            frame.rotateX = words.Length > 10 ? ParseFloat(words[10]) : 0.0f;
            frame.rotateY = words.Length > 11 ? ParseFloat(words[11]) : 0.0f;
            frame.depth = words.Length > 12 ? ParseFloat(words[12]) : -1.0f;
            frame.vflip = words.Length > 13 ? ParseBool(words[13]) : false;
            frame.hflip = words.Length > 14 ? ParseBool(words[14]) : false;
            frame.next = null;
            return frame;
        }

        private float ParseFloat(string word)
        {
            float value;
            if (!float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) {
                Fail("'" + word + "' is not a number");
            }
            return value;
        }

        private bool ParseBool(string word)
        {
            if (word == "true") {
                return true;
            }
            if (word != "false") {
                Fail("'" + word + "' is not true or false");
            }
            return false;
        }
    }
}
