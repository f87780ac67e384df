using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;

// A .csv table: the first line that is not empty and not a comment is the header row, every
// later one is a row. Values are split on ',' as they are: no quotes, no trimming of spaces (a
// trailing '\r' is removed). Empty lines and lines starting with '#' are skipped.
//
//   Property,Value
//   # a comment
//   Gravity,0.5
//
// With no processor (PassThroughProcessor) it builds to CSVData for CSVReader. SettingsProcessor,
// ParticleProcessor, SoundProcessor and RumbleProcessor turn it into the other table types.
namespace AnimationDataTypes.Pipeline
{
    [ContentImporter(".csv", DisplayName = "CSV Importer", DefaultProcessor = "PassThroughProcessor")]
    public class CsvImporter : ContentImporter<CSVData>
    {
        public override CSVData Import(string filename, ContentImporterContext context)
        {
            CSVData data;
            data.headers = null;
            data.values = new List<List<string>>();

            foreach (string rawLine in File.ReadAllLines(filename)) {
                string line = rawLine.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#")) {
                    continue;
                }

                var cells = new List<string>(line.Split(','));
                if (data.headers == null) {
                    data.headers = cells;
                } else {
                    data.values.Add(cells);
                }
            }

            if (data.headers == null) {
                throw new InvalidContentException("no header row", new ContentIdentity(filename, "CsvImporter"));
            }
            return data;
        }
    }
}
