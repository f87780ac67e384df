/*
 * A lazily loaded table of room links read from the "connections" CSV content, where each row
 * joins two rooms under an id. Both static lookups create the single instance on first use; the
 * private constructor fills the shared list. GetRoomConnection returns the room at the other end
 * of one link id, and GetRoomConnections lists every room linked to a given room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace platform_xna
{
    class Connections
    {
        private class Connection
        {
            public int id;
            public string room1;
            public string room2;
        }

        /// <summary>
        /// Filled once by the constructor; instance only marks that loading has happened.
        /// </summary>
        private static List<Connection> connections;
        private static Connections instance = null;

        private Connections()
        {
            CSVData data = Game1.instance.Content.Load<CSVData>("connections");

            connections = new List<Connection>(data.values.Count);

            for (int i = 0; i < data.values.Count; i++)
            {
                Connection conn = new Connection();
                // int.Parse throws if a row's id is not a whole number.
                conn.id = int.Parse(data.GetData(i, "id"));
                conn.room1 = data.GetData(i, "room1");
                conn.room2 = data.GetData(i, "room2");
                string.Intern(conn.room1);
                string.Intern(conn.room2);

                connections.Add(conn);
            }
        }

        public static string GetRoomConnection(string room, int id)
        {
            if (null == instance)
                instance = new Connections();

            // Returns the first row with this id that has the room at either end, matched
            // case-sensitively, or null if none does.
            foreach (Connection conn in connections)
            {
                if (id == conn.id)
                {
                    if (conn.room1 == room)
                        return conn.room2;
                    if (conn.room2 == room)
                        return conn.room1;
                }
            }

            return null;
        }

        public static List<string> GetRoomConnections(string room)
        {
            if (null == instance)
                instance = new Connections();

            List<string> connectedRooms = new List<string>();

            foreach (Connection conn in connections)
            {
                // Unlike GetRoomConnection this ignores case, and a row linking a room to itself
                // adds it once because of the else.
                if (conn.room1.Equals(room, StringComparison.InvariantCultureIgnoreCase))
                    connectedRooms.Add(conn.room2);
                else if (conn.room2.Equals(room, StringComparison.InvariantCultureIgnoreCase))
                    connectedRooms.Add(conn.room1);
            }

            return connectedRooms;
        }
    }
}
