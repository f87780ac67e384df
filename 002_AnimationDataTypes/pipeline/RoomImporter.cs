using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;

// A .room text file: one room (LevelData) for the game's Content/Maps folder.
//
//   size <width> <height>
//       In tiles (32x32 pixels each). Must come before the grids.
//   tiles
//       followed by exactly <height> lines, top row first, each with <width> tile numbers
//       (unsigned integers, separated by spaces): indexes into the level's tileset image, row
//       by row, 32x32 each. Room.cs draws no tile for 0 and animates 32-35 as spikes.
//   collision
//       followed by exactly <height> lines of exactly <width> characters:
//       . None (0)   # Wall (1)   / DiagonalUpRight (2)   \ DiagonalDownRight (3)   ^ Spike (4)
//       (CollisionType in ../src)
//   objects
//       followed by one object a line, until the end of the file:
//       <type> <x> <y> <id> <timer> <settingsId>     (integers)
//
// The grid lines come right after their keyword: no comments or empty lines inside a grid.
// Everywhere else empty lines and lines starting with '#' are skipped. tiles and collision are
// required, objects is optional.
//
// Object x y are TILE coordinates (Room.LoadLevel multiplies them by Room.TILE_SIZE = 32).
// Enemy, MovableObject, PlayerStart, the pickups and Lava stand on the bottom of that tile
// (centred, except MovableObject); the others take its top-left corner; LightModel and
// GravityModel ignore x y. type is the position in Room.ObjectTypes (001_platformxna/src/Room.cs
// decides): 0 Connection, 1 MovingObject, 2 Enemy, 3 MovableObject, 4 PlayerStart, 5 EnergyUpgrade, 6 HealthUpgrade, 7 GravityFlipAbility,
// 8 LevelEnd, 9 SpikeUp, 10 SpikeDown, 11 SpikeLeft, 12 SpikeRight, 13 HealthRefill,
// 14 DirChangeObject, 15 Background, 16 Barrier, 17 LightEmitter, 18 LightSensor, 19 LightModel,
// 20 GravityModel, 21 Lava, 22 ShootAbility, 23 CollectibleCoin, 24 LaserUp, 25 LaserDown,
// 26 LaserLeft, 27 LaserRight. id links Connection tiles (same id = one exit); settingsId is a
// settings_id row in objectsettings or enemysettings; timer is stored but unused.
//
//   size 3 2
//   tiles
//   1 1 1
//   2 2 2
//   collision
//   ...
//   ###
//   objects
//   4 1 0 0 0 0
namespace AnimationDataTypes.Pipeline
{
    [ContentImporter(".room", DisplayName = "Room Importer", DefaultProcessor = "PassThroughProcessor")]
    public class RoomImporter : LineImporter<LevelData>
    {
        public override LevelData Import(string filename, ContentImporterContext context)
        {
            m_Filename = filename;
            LevelData level = new LevelData();
            level.width = -1;
            var objects = new List<LevelObject>();
            bool haveTiles = false;
            bool haveCollision = false;
            bool inObjects = false;

            string[] lines = File.ReadAllLines(filename);
            for (m_LineNumber = 1; m_LineNumber <= lines.Length; ++m_LineNumber) {
                string line = lines[m_LineNumber - 1].Trim();
                if (line.Length == 0 || line.StartsWith("#")) {
                    continue;
                }
                string[] words = Split(line);

                if (words[0] == "size") {
                    if (words.Length != 3) {
                        Fail("expected: size <width> <height>");
                    }
                    level.width = ParseInt(words[1]);
                    level.height = ParseInt(words[2]);
                    level.mapData = new GridCell[level.width * level.height];
                    inObjects = false;
                } else if (words[0] == "tiles" || words[0] == "collision") {
                    if (level.width < 0) {
                        Fail("size must come before " + words[0]);
                    }
                    if (words[0] == "tiles") {
                        ReadTiles(lines, level);
                        haveTiles = true;
                    } else {
                        ReadCollision(lines, level);
                        haveCollision = true;
                    }
                    inObjects = false;
                } else if (words[0] == "objects") {
                    inObjects = true;
                } else if (inObjects) {
                    if (words.Length != 6) {
                        Fail("expected: <type> <x> <y> <id> <timer> <settingsId>");
                    }
                    LevelObject obj = new LevelObject();
                    obj.type = ParseInt(words[0]);
                    obj.x = ParseInt(words[1]);
                    obj.y = ParseInt(words[2]);
                    obj.id = ParseInt(words[3]);
                    obj.timer = ParseInt(words[4]);
                    obj.settingsId = ParseInt(words[5]);
                    objects.Add(obj);
                } else {
                    Fail("unknown line '" + words[0] + "' (expected size, tiles, collision or objects)");
                }
            }

            m_LineNumber = lines.Length;
            if (!haveTiles || !haveCollision) {
                Fail("a room needs size, tiles and collision");
            }
            level.objects = objects.ToArray();
            return level;
        }

        // m_LineNumber is on the keyword line; the grid is the next height lines.
        private void ReadTiles(string[] lines, LevelData level)
        {
            for (int y = 0; y < level.height; ++y) {
                string[] words = Split(NextGridLine(lines, "tiles").Trim());
                if (words.Length != level.width) {
                    Fail("expected " + level.width + " tile numbers, found " + words.Length);
                }
                for (int x = 0; x < level.width; ++x) {
                    uint tile;
                    if (!uint.TryParse(words[x], NumberStyles.None, CultureInfo.InvariantCulture, out tile)) {
                        Fail("'" + words[x] + "' is not a tile number");
                    }
                    level.mapData[y * level.width + x].tile = tile;
                }
            }
        }

        private void ReadCollision(string[] lines, LevelData level)
        {
            for (int y = 0; y < level.height; ++y) {
                string row = NextGridLine(lines, "collision").TrimEnd();
                if (row.Length != level.width) {
                    Fail("expected " + level.width + " collision characters, found " + row.Length);
                }
                for (int x = 0; x < level.width; ++x) {
                    CollisionType collision = CollisionType.None;
                    switch (row[x]) {
                        case '.': collision = CollisionType.None; break;
                        case '#': collision = CollisionType.Wall; break;
                        case '/': collision = CollisionType.DiagonalUpRight; break;
                        case '\\': collision = CollisionType.DiagonalDownRight; break;
                        case '^': collision = CollisionType.Spike; break;
                        default: Fail("'" + row[x] + "' is not a collision character (. # / \\ ^)"); break;
                    }
                    level.mapData[y * level.width + x].collision = collision;
                }
            }
        }

        private string NextGridLine(string[] lines, string grid)
        {
            ++m_LineNumber;
            if (m_LineNumber > lines.Length) {
                Fail("the file ends inside the " + grid + " grid");
            }
            return lines[m_LineNumber - 1];
        }
    }
}
