using System;
using System.Globalization;
using Microsoft.Xna.Framework.Content.Pipeline;

namespace AnimationDataTypes.Pipeline
{
    /// <summary>
    /// What the line-based text importers share: the current file and line, number parsing, and
    /// errors that mgcb prints as "file(line): message".
    /// </summary>
    public abstract class LineImporter<T> : ContentImporter<T>
    {
        protected string m_Filename;
        protected int m_LineNumber;

        protected static string[] Split(string line)
        {
            return line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        protected int ParseInt(string word)
        {
            int value;
            if (!int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
                Fail("'" + word + "' is not an integer");
            }
            return value;
        }

        protected void Fail(string message)
        {
            throw new InvalidContentException(message,
                new ContentIdentity(m_Filename, GetType().Name, m_LineNumber.ToString()));
        }
    }
}
