/*
 * Preloads every room reachable from the current level's start room into one ContentManager, so
 * GetRoom can later load them from it. CacheLevel does nothing when the cache already belongs to
 * the same start room.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace platform_xna
{
	class LevelCache
	{
		static ContentManager m_LevelFiles;
		static string m_CacheStartRoom;

		public static void CacheLevel()
		{
			Queue<string> queue = new Queue<string>();

			string startroom = GameState.GetLevelFile();

			// Check if current cache corresponds to the current level
			if (startroom == m_CacheStartRoom && m_LevelFiles != null) return;

			m_CacheStartRoom = startroom;

			queue.Enqueue( m_CacheStartRoom );

			ClearCache();

			m_LevelFiles = new ContentManager( Game1.instance.Services, "Content/Maps" );

			List<string> completed = new List<string>();

			// This is a breadth-first walk: each dequeued room is loaded and marked done, and
			// neighbours already done, compared ignoring case, are not queued again.
			while (queue.Count > 0)
			{
				string room = queue.Dequeue();

				m_LevelFiles.Load<LevelData>( room );
				completed.Add( room );

				List<string> rooms = Connections.GetRoomConnections( room );

				foreach (string newroom in rooms)
				{
					bool complete = false;
					foreach (string completedroom in completed)
					{
						if (completedroom.Equals( newroom, StringComparison.OrdinalIgnoreCase ))
						{
							complete = true;
							break;
						}
					}

					if (!complete)
						queue.Enqueue( newroom );
				}
			}
		}

		/// <summary>
		/// Disposing the manager releases what it loaded, and clearing the start room makes the
		/// next CacheLevel rebuild.
		/// </summary>
		public static void ClearCache()
		{
			if (m_LevelFiles != null)
			{
				m_LevelFiles.Dispose();
				m_LevelFiles = null;
				m_CacheStartRoom = null;
			}
		}

		/// <summary>
		/// CacheLevel must have run first; otherwise m_LevelFiles is null and this call throws.
		/// </summary>
		public static LevelData GetRoom( string room )
		{
			return m_LevelFiles.Load<LevelData>( room );
		}
	}
}
