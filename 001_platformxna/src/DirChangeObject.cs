/*
 * Invisible, non-solid tile-sized trigger that copies its own velocity and acceleration onto solid
 * objects with its ID when they first touch it. UseSettings loads those four values. Init must run
 * before Process, because it creates the two contact lists. Process compares this frame's contacts
 * with last frame's, so each contact applies the values once.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace platform_xna
{
    public class DirChangeObject : GameObject
    {
        public List<int> m_IDsToEffect;
        /// <summary>
        /// Contacts found during the current Process call; emptied at its end after the swap.
        /// </summary>
        private List<GameObject> m_ObjsProcessing;
        /// <summary>
        /// Contacts from the previous Process call; these objects are skipped when copying values.
        /// </summary>
        private List<GameObject> m_ObjsProcessed;

        public override void Init(Room room) {
            base.Init(room);
            m_BoundingBox = new BoundingBox(0, 0, Room.TILE_SIZE, Room.TILE_SIZE);
            m_Floating = true;
            m_Solid = false;
            m_Heavy = false;
            m_ObjsProcessing = new List<GameObject>();
            m_ObjsProcessed = new List<GameObject>();
        }

        public override void Process() {
            List<GameObject> objects = Game1.GetMainGame().GetObjects();
            foreach (GameObject obj in objects) {
                // Only solid objects that overlap this one and carry the same ID qualify; every
                // qualifying object is recorded, even one that gets no new values this frame.
                if (obj != this &&
                    obj.IsSolid() && 
                    this.CollisionTest(obj) &&
                    this.GetID() == obj.GetID()) {
                    m_ObjsProcessing.Add(obj);
                    if (!m_ObjsProcessed.Contains(obj)) {
                        obj.m_VX = this.m_VX;
                        obj.m_VY = this.m_VY;
                        obj.m_AX = this.m_AX;
                        obj.m_AY = this.m_AY;
                    }
                }
            }
            // The objects touching this frame become the skip list for the next, so an object
            // gets the values once a contact, and again when it leaves and touches again.
            List<GameObject> swap = m_ObjsProcessed;
            m_ObjsProcessed = m_ObjsProcessing;
            m_ObjsProcessing = swap;
            m_ObjsProcessing.Clear();
        }

        public override void Draw(SpriteBatch spriteBatch) {
            return;
        }

        public override void UseSettings(int id) {
            base.UseSettings(id);
            Settings s = Game1.ObjectSettings.GetSettings(id);
            // With no settings for the id, the four motion values stay as they were.
            if (s == null) {
                System.Console.Out.WriteLine("Unable to find settings id #" + id);
                return;
            }
            s.TryParseFloat("vx", out this.m_VX);
            s.TryParseFloat("vy", out this.m_VY);
            s.TryParseFloat("ax", out this.m_AX);
            s.TryParseFloat("ay", out this.m_AY);
        }
    }
}
