/*
 * Lays out a string once, in the constructor. It splits the text at "\n", wraps words greedily to
 * the box width, measures the widest line and stores each line's offset within that width, then
 * places the block inside the box. Draw renders the lines top-down but shows only the first
 * m_ShownChars characters, counting one character for each line break. Update raises that count
 * every tickDelay calls to give the typewriter effect, and Finish reveals the rest. SetPos and
 * Move shift the finished block without laying it out again.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
    /// <summary>
    /// A piece of text in a named font, laid out inside a box: wrapped to the box width, split at
    /// "\n" and aligned. A typewriter text shows one more character every tickDelay updates.
    /// </summary>
    public class GameText : DisplayObject
    {
        public enum HAlign { Left, Center, Right }
        public enum VAlign { Top, Center }

        /// <summary>
        /// typewriter starts the text hidden; tickDelay is read only by Update.
        /// </summary>
        public struct TextOptions
        {
            public string font;
            public Rectangle bounds;
            public Color color;
            public HAlign halign;
            public VAlign valign;
            public bool typewriter;
            public int tickDelay;
        }

        private SpriteFont m_Font;
        private TextOptions m_Options;
        /// <summary>
        /// Parallel lists: m_LineOffsets[i] is the horizontal offset of m_Lines[i] inside the
        /// widest line.
        /// </summary>
        private List<string> m_Lines = new List<string>();
        private List<float> m_LineOffsets = new List<float>();
        /// <summary>
        /// The area the laid-out text covers, not the box passed in options.
        /// </summary>
        private Rectangle m_Bounds;
        private int m_NumChars, m_ShownChars, m_Tick;

        public GameText(string text, TextOptions options)
        {
            m_Options = options;
            m_Font = Game1.instance.Content.Load<SpriteFont>(options.font);
            // Null is treated as empty, and '\r' is removed so CRLF line ends are neither drawn
            // nor counted.
            text = (text ?? "").Replace("\r", "");

            foreach (string paragraph in text.Split('\n'))
            {
                string line = "";
                // Splitting on single spaces turns runs of spaces into empty words, and these stay
                // in the line as extra spaces.
                foreach (string word in paragraph.Split(' '))
                {
                    string longer = line.Length == 0 ? word : line + " " + word;
                    // The first word of a line is never moved down, even when it is wider than the
                    // box. A bounds width of zero or less turns wrapping off.
                    if (line.Length > 0 && options.bounds.Width > 0 && m_Font.MeasureString(longer).X > options.bounds.Width)
                    {
                        // The space between the two words is dropped at the wrap, and Draw counts
                        // the break as that one character.
                        m_Lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = longer;
                    }
                }
                // An empty paragraph still adds an empty line, so "a\n\nb" gives three lines.
                m_Lines.Add(line);
            }

            float width = 0;
            foreach (string line in m_Lines)
            {
                width = Math.Max(width, m_Font.MeasureString(line).X);
            }
            m_Bounds.Width = (int)width;
            m_Bounds.Height = m_Font.LineSpacing * m_Lines.Count;
            foreach (string line in m_Lines)
            {
                m_LineOffsets.Add(AlignOffset(width, m_Font.MeasureString(line).X));
            }
            // The block is aligned inside the box the same way; centring 336-wide text in a
            // 736-wide box adds (736 - 336) / 2 = 200.
            m_Bounds.X = options.bounds.X + (int)AlignOffset(options.bounds.Width, width);
            m_Bounds.Y = options.bounds.Y;
            if (options.valign == VAlign.Center)
            {
                // If the text is taller than the box, this offset is negative and the text starts
                // above the box.
                m_Bounds.Y += (options.bounds.Height - m_Bounds.Height) / 2;
            }

            // Each line break, wrapped or "\n", takes one character of the text.
            m_NumChars = text.Length;
            m_ShownChars = options.typewriter ? 0 : m_NumChars;
        }

        /// <summary>
        /// Returns the left padding that aligns width within space: half the spare room for Center,
        /// all of it for Right, none for Left.
        /// </summary>
        private float AlignOffset(float space, float width)
        {
            switch (m_Options.halign)
            {
                case HAlign.Center: return (space - width) / 2;
                case HAlign.Right: return space - width;
                default: return 0;
            }
        }

        public void Update()
        {
            if (IsFinished())
            {
                return;
            }
            // A tickDelay of 0 or 1 reveals one character on every call.
            if (++m_Tick >= m_Options.tickDelay)
            {
                m_Tick = 0;
                ++m_ShownChars;
            }
        }

        public bool IsFinished()
        {
            return m_ShownChars >= m_NumChars;
        }

        public void Finish()
        {
            m_ShownChars = m_NumChars;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            int chars = m_ShownChars;
            // The loop stops at the first line that has no characters left to show.
            for (int i = 0; i < m_Lines.Count && chars > 0; i++)
            {
                string line = m_Lines[i].Length > chars ? m_Lines[i].Substring(0, chars) : m_Lines[i];
                // Each line uses up its length plus one for its break. With lines "ab" and "cd"
                // and 4 characters shown, 4 - 3 = 1 remains, so the second line draws "c".
                chars -= line.Length + 1;
                Vector2 pos = new Vector2(m_Bounds.X + m_LineOffsets[i], m_Bounds.Y + i * m_Font.LineSpacing);
                spriteBatch.DrawString(m_Font, line, pos, m_Options.color);
            }
        }

        /// <summary>
        /// Takes effect on the next Draw; the layout is not redone.
        /// </summary>
        public void SetColor(Color color)
        {
            m_Options.color = color;
        }

        /// <summary>
        /// Puts the top left corner of the text at x, y.
        /// </summary>
        public void SetPos(int x, int y)
        {
            // Only the block moves; the per-line alignment offsets still apply relative to it.
            m_Bounds.X = x;
            m_Bounds.Y = y;
        }

        public void Move(int dx, int dy)
        {
            m_Bounds.X += dx;
            m_Bounds.Y += dy;
        }

        /// <summary>
        /// The box the text itself takes up.
        /// </summary>
        public Rectangle GetBounds()
        {
            return m_Bounds;
        }

        public int GetTextHeight()
        {
            return m_Bounds.Height;
        }
    }
}
