using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace platform_xna
{
	class RumbleManager
	{
		const int MaxActiveRumbles = 20;

		struct ActiveRumble
		{
			public string name;
			public float leftMotor;
			public float rightMotor;
			public int timeRemaining;

			public ActiveRumble(RumbleData data)
			{
				name = data.name;
				leftMotor = data.leftMotor;
				rightMotor = data.rightMotor;
				timeRemaining = data.time;
			}
		}

		static ActiveRumble[] m_ActiveRumbles;
		static Dictionary<string, RumbleData> m_RumbleTypes;
		static int m_NumActiveRumbles;

		public static void Init()
		{
			m_ActiveRumbles = new ActiveRumble[MaxActiveRumbles];
			m_NumActiveRumbles = 0;

			m_RumbleTypes = new Dictionary<string, RumbleData>();

			RumbleDataArray rumbleArray = Game1.instance.Content.Load<RumbleDataArray>("rumblesettings");

			foreach(RumbleData rumble in rumbleArray.array)
			{
				m_RumbleTypes.Add(rumble.name, rumble);
			}
		}

		public static void Rumble(string name)
		{

#if !(IPHONE && TVOS)
			if (GameState.RumbleDisabled)
			{
				return;
			}
#endif

			if (m_NumActiveRumbles >= MaxActiveRumbles)
			{
				// No more active rumbles left
				return;
			}

			RumbleData data;
			bool found = m_RumbleTypes.TryGetValue(name, out data);

			if (!found)
			{
				// Unknown rumble name
				return;
			}

			m_ActiveRumbles[m_NumActiveRumbles] = new ActiveRumble(data);
			m_NumActiveRumbles++;
		}

		public static void Update()
		{
			PlayerIndex player = GameInput.GetActivePlayer();

			if (!GamePad.GetState(player).IsConnected)
			{
				// Controller was disconnected, so just clear all rumbles
				ClearRumbles();
				return;
			}

			float leftMotor = 0;
			float rightMotor = 0;

			for (int i = 0; i < m_NumActiveRumbles; i++)
			{
				leftMotor += m_ActiveRumbles[i].leftMotor;
				rightMotor += m_ActiveRumbles[i].rightMotor;

				m_ActiveRumbles[i].timeRemaining--;
				// Check if this rumble has ended
				if (m_ActiveRumbles[i].timeRemaining <= 0)
				{
					for (int j = i + 1; j < m_NumActiveRumbles; j++)
					{
						m_ActiveRumbles[j - 1] = m_ActiveRumbles[j];
					}
					m_NumActiveRumbles--;
					i--;
				}
			}

			if (leftMotor > 1)
			{
				leftMotor = 1.0f;
			}

			if (rightMotor > 1)
			{
				rightMotor = 1.0f;
			}

			GamePad.SetVibration(GameInput.GetActivePlayer(), leftMotor, rightMotor);
		}

		public static void ClearRumbles()
		{
			m_NumActiveRumbles = 0;
		}
	}
}
