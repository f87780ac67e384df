/*
 * Loads a list of named rumble entries, each with left and right motor strengths and a time, by
 * reading a count and then four fields per entry in a fixed order.
 */
using Microsoft.Xna.Framework.Content;

public struct RumbleDataArray
{
    public RumbleData[] array;
}

public class RumbleData
{
    public string name;
    public float leftMotor;
    public float rightMotor;
    public int time;
}

public class RumbleDataReader : ContentTypeReader<RumbleDataArray>
{
    /// <summary>
    /// Each entry reads a string, two Singles and an Int32. A count of zero gives an empty array.
    /// </summary>
    protected override RumbleDataArray Read(ContentReader input, RumbleDataArray existingInstance)
    {
        RumbleDataArray rumbleData;
        rumbleData.array = null;

        int numRumbleData = input.ReadInt32();
        rumbleData.array = new RumbleData[numRumbleData];
        for (int i = 0; i < numRumbleData; ++i) {
            RumbleData rumble = new RumbleData();
            rumble.name = input.ReadString();
            string.Intern(rumble.name);
            rumble.leftMotor = input.ReadSingle();
            rumble.rightMotor = input.ReadSingle();
            rumble.time = input.ReadInt32();
            rumbleData.array[i] = rumble;
        }

        return rumbleData;
    }
}
