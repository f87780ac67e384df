/*
 * Turns compiled settings into one string dictionary per object, keyed by header names that are
 * read once at the start of the stream.
 */
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;

/// <summary>
/// Wraps a single CSVData table.
/// </summary>
public struct ProcessedSettingsData
{
    public CSVData data;
}

public struct SettingsData
{
    public Dictionary<string, string>[] data;
}

public class SettingsReader : ContentTypeReader<SettingsData>
{
    /// <summary>
    /// For each object, the j-th value is stored under headers[j]. For example, headers "speed" and
    /// "hp" with values "3" and "10" give {speed: "3", hp: "10"}. More values than headers makes
    /// headers[j] throw, and a repeated header name makes Add throw.
    /// </summary>
    protected override SettingsData Read(ContentReader input, SettingsData existingInstance)
    {
        SettingsData settingsData;
        settingsData.data = null;

        List<string> headers = new List<string>();
        int numHeaders = input.ReadInt32();
        for (int i = 0; i < numHeaders; ++i) {
            headers.Add(input.ReadString());
        }

        int numObjects = input.ReadInt32();
        settingsData.data = new Dictionary<string, string>[numObjects];
        for (int i = 0; i < numObjects; ++i) {
            int numProps = input.ReadInt32(); // should equal the number of headers read above
            Dictionary<string, string> props = new Dictionary<string, string>();
            for (int j = 0; j < numProps; ++j) {
                string value = input.ReadString();
                string.Intern(value);
                props.Add(headers[j], value);
            }
            settingsData.data[i] = props;
        }
        return settingsData;
    }
}
