/*
 * Saves and loads a list of registered ISavable items through an XNA storage device, with the file
 * work done on a background thread. Callers register items, call NewPlayer once the active player
 * is known, then RequestLoad or RequestSave. A request moves the state machine out of NeedStorage,
 * and Update, called each frame, steps through device selection to Ready and then signals the
 * worker while a request is pending. The worker runs Load before Save and clears the pending flag
 * when an operation completes; a failure instead sets an error flag that makes later wake-ups drop
 * requests until ClearErrors. Draw shows a loading or saving notice while a request is pending and
 * storage is enabled.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using antipole;

namespace platform_xna
{
    public class Storage
    {
        /// <summary>
        /// Length of m_ProfileChanged, which is indexed by PlayerIndex cast to int.
        /// </summary>
        private const int MaxPlayerIndex = 4;
        private const int NoticeWidth = 400;
        private const int NoticeHeight = 64;
        private const int NoticeXPos = 128;
        private const int NoticeYPos = 583;
        /// <summary>
        /// Scales the white tint of the notice backing; Color times float scales all four channels,
        /// alpha included.
        /// </summary>
        private const float NoticeBackingAlphaFactor = 0.4f;

        /// <summary>
        /// The text box is inset 16 pixels horizontally and 8 vertically inside the notice, so its
        /// width and height each lose twice those insets.
        /// </summary>
        private const int TextXPos = NoticeXPos+16;
        private const int TextYPos = NoticeYPos+8;
        private const int TextWidth = NoticeWidth-32;
        private const int TextHeight = NoticeHeight-16;

        /// <summary>
        /// A request moves NeedStorage to BeginSelectStorage; Update then opens the selector, waits
        /// for it and settles in Ready, where pending work is handed to the worker.
        /// </summary>
        private enum State
        {
            NeedStorage,
            BeginSelectStorage,
            SelectingStorage,
            StorageSelected,
            Ready,
        }

        /// <summary>
        /// Handle from BeginShowSelector, polled each frame in SelectingStorage.
        /// </summary>
        private static IAsyncResult m_StorageResult = null;
        /// <summary>
        /// Checked in StorageSelected, where a null device disables storage.
        /// </summary>
        private static StorageDevice m_StorageDevice = null;

        private static State m_State;
        /// <summary>
        /// Set by the request methods on the calling thread and cleared by the worker when its
        /// operation finishes; while either is set, new requests are ignored and the notice is
        /// drawn.
        /// </summary>
        private static bool m_LoadPending, m_SavePending;
        private static string m_ContainerName;

        /// <summary>
        /// Items in registration order; each is written to and read from its own file named by
        /// GetSaveName.
        /// </summary>
        private static List<ISavable> m_SaveItems;
        
        private static System.Threading.Thread m_BGThread;
        /// <summary>
        /// Wakes the worker. Update sets it every frame while Ready with a request pending, and
        /// Exit sets it so the worker can see the finish flag.
        /// </summary>
        private static System.Threading.AutoResetEvent m_AutoEvent;
        private static bool m_BGThreadFinished;
        /// <summary>
        /// While either error flag is set, the worker drops pending requests on each wake-up until
        /// ClearErrors; m_StorageDisabled makes Load and Save skip the device entirely.
        /// </summary>
        private static bool m_LoadError, m_SaveError, m_StorageDisabled;

        private static Storage m_Instance = null;

        /// <summary>
        /// One flag per player, set on sign-in or sign-out and cleared when NewPlayer reselects for
        /// that player; every player starts flagged.
        /// </summary>
        private static bool[] m_ProfileChanged;
        private static bool m_HasPlayerIndex = false;
        private static PlayerIndex m_PlayerIndex;

        /// <summary>
        /// Set when a load or save throws, so the next NewPlayer call reselects storage even if the
        /// same player is active.
        /// </summary>
        private static bool m_ReselectDueToError = false;

        /// <summary>
        /// Null until the first Update, which loads both textures and builds the notice texts; Draw
        /// depends on Update having run first.
        /// </summary>
        private static Texture2D m_StatusBacking = null;
        private static Texture2D m_StatusBackingSide;

        private static GameText m_SavingText, m_LoadingText;

        /// <summary>
        /// Must run before any other member, since it creates the item list, the wake event, the
        /// worker thread and the instance that hooks the sign-in events.
        /// </summary>
        public static void Init()
        {
            m_StorageResult = null;
            m_State = State.NeedStorage;
            m_LoadPending = m_SavePending = false;
            m_ContainerName = platform_xna.Properties.Resources.game_name + " - Save Data";
            m_SaveItems = new List<ISavable>();

            m_AutoEvent = new System.Threading.AutoResetEvent(false);
            m_BGThread = new System.Threading.Thread(BGWorker);
            m_BGThread.Start();
            m_BGThreadFinished = false;
            m_LoadError = m_SaveError = false;

            m_StorageDisabled = false;

            m_HasPlayerIndex = false;
            m_PlayerIndex = 0;
            m_ReselectDueToError = false;

            m_ProfileChanged = new bool[MaxPlayerIndex];
            for (int i = 0; i < MaxPlayerIndex; i++)
            {
                m_ProfileChanged[i] = true;
            }

            // The constructor of this instance attaches the sign-in and sign-out handlers, which
            // are instance methods.
            m_Instance = new Storage();
        }
        
        Storage()
        {
            Microsoft.Xna.Framework.GamerServices.SignedInGamer.SignedIn += GamerSignIn;
            Microsoft.Xna.Framework.GamerServices.SignedInGamer.SignedOut += GamerSignOut;
        }
        
        /// <summary>
        /// Sets the finish flag before waking the worker, because the worker checks the flag only
        /// at the end of a pass.
        /// </summary>
        public static void Exit()
        {
            m_BGThreadFinished = true;
            m_AutoEvent.Set();
        }
        
        public static void AddSaveItem( ISavable item )
        {
            m_SaveItems.Add(item);
        }

        public static bool IsRequestPending()
        {
            return m_LoadPending || m_SavePending;
        }

        /// <summary>
        /// Each wake-up either drops all pending work because an error is already flagged, or tries
        /// Load and then Save. A load failure sets an error flag, so the Save check in the same
        /// pass skips the save. A failed request keeps its pending flag, and the next wake-up
        /// clears it through the error branch.
        /// </summary>
        private static void BGWorker()
        {
            for (; ; )
            {
                m_AutoEvent.WaitOne();

                if (IsError())
                {
                    m_LoadPending = m_SavePending = false;
                    continue;
                }

                try
                {
                    if (!IsError() && m_LoadPending)
                    {
                        Load();
                    }
                }
                catch (Exception e)
                {
                    // Only the load failure message is printed; a save failure just sets its
                    // flags.
                    System.Console.WriteLine(e.Message);
                    m_LoadError = true;
                    m_ReselectDueToError = true;
                }

                try
                {
                    if (!IsError() && m_SavePending)
                    {
                        Save();
                    }
                }
                catch
                {
                    m_SaveError = true;
                    m_ReselectDueToError = true;
                }

                if (m_BGThreadFinished)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Called every frame on the main thread; it advances device selection by at most one step
        /// per call.
        /// </summary>
        public static void Update()
        {
            if (m_StatusBacking == null)
            {
                m_StatusBacking = Game1.instance.Content.Load<Texture2D>("StatusBacking");
                m_StatusBackingSide = Game1.instance.Content.Load<Texture2D>("BlackBoxSide");

                GameText.TextOptions opts = new GameText.TextOptions();
                opts.font = "MessageFont";
                opts.bounds.X = TextXPos;
                opts.bounds.Y = TextYPos;
                opts.bounds.Width = TextWidth;
                opts.bounds.Height = TextHeight;
                opts.color = Color.White;
                opts.halign = GameText.HAlign.Center;
                opts.valign = GameText.VAlign.Center;
                m_LoadingText = new GameText( platform_xna.Properties.Resources.loading_message, opts);
                m_SavingText = new GameText( platform_xna.Properties.Resources.saving_message, opts);
            }

            switch (m_State)
            {
                case State.NeedStorage:
                    break;

                case State.BeginSelectStorage:
                    // Waits while the Guide is visible. Any exception from the profile check or
                    // the selector call is swallowed and leaves the state at BeginSelectStorage,
                    // so the next frame tries again.
                    if (!Guide.IsVisible)
                    {
                        try
                        {
                            // With no signed-in profile for the active player, the selector is
                            // skipped and storage goes on disabled.
                            if (Gamer.SignedInGamers[GameInput.GetActivePlayer()] == null)
                            {
                                m_State = State.StorageSelected;
                                m_StorageDisabled = true;
                            }
                            else
                            {
                                m_StorageResult = StorageDevice.BeginShowSelector(GameInput.GetActivePlayer(), null, null);
                                m_State = State.SelectingStorage;
                            }
                        }
                        catch
                        {
                        }
                    }
                    break;

                case State.SelectingStorage:
                    if (m_StorageResult.IsCompleted)
                    {
                        m_StorageDevice = StorageDevice.EndShowSelector(m_StorageResult);
                        m_State = State.StorageSelected;
                    }
                    break;

                case State.StorageSelected:
                    // Always advances to Ready; a null device only sets the disabled flag, so
                    // requests still reach the worker, which then skips the device.
                    m_State = State.Ready;
                    if (m_StorageDevice == null)
                    {
                        m_StorageDisabled = true;
                        break;
                    }

                    break;

                case State.Ready:
                    {
                        if (m_LoadPending || m_SavePending)
                        {
                            // AutoResetEvent holds at most one signal, so repeated sets during a
                            // long operation cause at most one extra wake-up. That wake-up finds
                            // the flags already cleared, or drops them on error.
                            m_AutoEvent.Set();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Ignored while any request is pending, so a load and a save are never queued together;
        /// the first request also starts device selection.
        /// </summary>
        public static void RequestLoad()
        {
            if (IsRequestPending())
            {
                return;
            }

            if (m_State == State.NeedStorage)
            {
                m_State = State.BeginSelectStorage;
            }

            m_LoadPending = true;
        }

        public static void RequestSave()
        {
            if (IsRequestPending())
                return;

            if (m_State == State.NeedStorage)
            {
                m_State = State.BeginSelectStorage;
            }

            // Items refresh their save data here, on the caller's thread, before the pending flag
            // lets the worker serialize them.
            foreach (ISavable item in m_SaveItems)
            {
                item.UpdateSaveData();
            }

            m_SavePending = true;
        }

        /// <summary>
        /// Runs on the worker. It opens the container once and writes each item to its own file.
        /// </summary>
        private static void Save()
        {
            if (m_StorageDisabled)
            {
                m_SavePending = false;
                return;
            }

            StorageContainer container = OpenContainer( m_StorageDevice, m_ContainerName );

            // A failure is left to BGWorker, which flags the save error.
            try
            {
                foreach (ISavable item in m_SaveItems)
                {
                    // Serialized before the file is replaced, so a failure keeps the old file.
                    MemoryStream data = new MemoryStream();
                    XmlSerializer serializer = new XmlSerializer( item.GetType() );
                    serializer.Serialize(data, item);

                    // FileMode.Create replaces any existing file with this item's bytes.
                    Stream stream = container.OpenFile(item.GetSaveName(), FileMode.Create);

                    try
                    {
                        data.WriteTo(stream);
                    }
                    finally
                    {
                        if ( stream != null )
                        {
                            stream.Close();
                            stream.Dispose();
                        }
                    }
                }
            }
            finally
            {
                container.Dispose();
            }
            // Reached only when every item was written; if anything throws, the flag stays set and
            // the worker's error path ends the request.
            m_SavePending = false;
        }

        /// <summary>
        /// Runs on the worker. With storage disabled, every item gets fresh data and nothing is
        /// read.
        /// </summary>
        private static void Load()
        {
            if (m_StorageDisabled)
            {
                m_LoadPending = false;
                foreach (ISavable item in m_SaveItems)
                {
                    item.InitSaveData();
                }
                return;
            }

            StorageContainer container = OpenContainer(m_StorageDevice, m_ContainerName);

            bool needFix = false;

            try
            {
                foreach (ISavable item in m_SaveItems)
                {
                    //  Try, if it exists
                    if (container.FileExists(item.GetSaveName()))
                    {
                        Stream stream = null;
                        try
                        {
                            stream = container.OpenFile(item.GetSaveName(), FileMode.Open);

                            XmlSerializer serializer = new XmlSerializer(item.GetType());
                            XmlReaderSettings readerSettings = new XmlReaderSettings();
                            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                            // The reader is created with DTD processing prohibited. Any open or
                            // parse failure resets just that item to fresh data and moves on to
                            // the next item.
                            ISavable loadedItem = (ISavable)serializer.Deserialize(XmlReader.Create(stream, readerSettings));

                            item.LoadSaveData(loadedItem);
                        }
                        catch
                        {
                            item.InitSaveData();
                        }
                        finally
                        {
                            if (stream != null)
                            {
                                stream.Close();
                                stream.Dispose();
                            }
                        }
                    }
                    else
                    {
                        // New file.  Init
                        item.InitSaveData();
                        // A corrupt file, handled above, does not set this flag, so only missing
                        // files cause the rewrite below.
                        needFix = true;
                    }
                }
            }
            finally
            {
                container.Dispose();
            }

            // If files are found missing, rewrite the profile
            if (needFix)
            {
                // Save runs here on the worker while m_LoadPending is still set, so the notice
                // keeps showing loading. An exception from it reaches the worker's load handler.
                Save();
            }
            m_LoadPending = false;
        }

        public static bool IsLoadError()
        {
            return m_LoadError;
        }

        public static bool IsSaveError()
        {
            return m_SaveError;
        }

        public static bool IsError()
        {
            return m_LoadError || m_SaveError;
        }

        public static void ClearErrors()
        {
            m_LoadError = m_SaveError = false;
        }

        public static bool GetStorageDisabled()
        {
            return m_StorageDisabled;
        }

        public static void SetStorageDisabled( bool disable )
        {
            m_StorageDisabled = disable;
        }

        private void GamerSignIn(object sender, SignedInEventArgs e)
        {
            m_ProfileChanged[(int)e.Gamer.PlayerIndex] = true;
        }

        /// <summary>
        /// Losing the profile tied to storage disables storage and shows the sign-out message;
        /// because the message is shown only while storage is enabled, a repeat event does not show
        /// it again.
        /// </summary>
        private void GamerSignOut(object sender, SignedOutEventArgs e)
        {
            if (!m_StorageDisabled && m_PlayerIndex == e.Gamer.PlayerIndex)
            {
                m_StorageDisabled = true;

                Game1.ErrorMessage.DisplayMessage(platform_xna.Properties.Resources.signout_error);
            }

            m_ProfileChanged[(int)e.Gamer.PlayerIndex] = true;
        }

        /// <summary>
        /// Reselects when no player has been recorded yet, the active player differs, that player's
        /// profile changed, or an earlier operation failed. Reselecting returns to NeedStorage so
        /// the next request shows the selector again, and it disables storage when the player has
        /// no signed-in profile. The error flags themselves are left for ClearErrors.
        /// </summary>
        public static void NewPlayer()
        {
            PlayerIndex playerIndex = GameInput.GetActivePlayer();

            bool reselect = false;

            // Check if the action player has changed
            if (m_HasPlayerIndex)
            {
                if( playerIndex != m_PlayerIndex ||
                    m_ProfileChanged[(int)playerIndex] ||
                    m_ReselectDueToError )
                {
                    reselect = true;
                }
            }
            else
            {
                reselect = true;
            }

            if (reselect)
            {
                SignedInGamer gamer = Gamer.SignedInGamers[playerIndex];
                m_StorageDisabled = (gamer == null);
                m_PlayerIndex = playerIndex;
                m_HasPlayerIndex = true;
                m_State = State.NeedStorage;
                m_ProfileChanged[(int)playerIndex] = false;
                m_ReselectDueToError = false;
            }
        }

        public static void Draw(SpriteBatch spriteBatch)
        {
            // The flags are copied once because the worker can clear them during drawing; load
            // takes precedence over save when choosing the text.
            bool load = m_LoadPending, save = m_SavePending;

            if (m_StorageDisabled || (!load && !save))
            {
                return;
            }

            spriteBatch.Begin();

            Rectangle recV = new Rectangle();
            Rectangle recHL = new Rectangle();
            Rectangle recHR = new Rectangle();

            recV.X = NoticeXPos;
            recV.Y = NoticeYPos;
            recV.Width = NoticeWidth;
            recV.Height = NoticeHeight;

            // The side pieces are scaled to the notice height, keeping the texture's aspect; e.g.
            // a 16 by 64 side texture gives 64/64*16 = 16, placed flush against the left and right
            // edges of the centre piece.
            recHL.Width = (int) ((float) NoticeHeight / m_StatusBackingSide.Height * m_StatusBackingSide.Width);
            recHL.X = recV.X - recHL.Width;
            recHL.Y = recV.Y;
            recHL.Height = NoticeHeight;

            recHR.X = recV.X + recV.Width;
            recHR.Y = recV.Y;
            recHR.Height = recHL.Height;
            recHR.Width = recHL.Width;

            Color c = Color.White * NoticeBackingAlphaFactor;

            spriteBatch.Draw(m_StatusBackingSide, recHL, c);
            // The same side texture is mirrored for the right end.
            spriteBatch.Draw(m_StatusBackingSide, recHR, null, c, 0.0f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0.0f);
            spriteBatch.Draw(m_StatusBacking, recV, c);

            if (load)
            {
                m_LoadingText.Draw(spriteBatch);
            }
            else
            {
                m_SavingText.Draw(spriteBatch);
            }


            spriteBatch.End();
        }

        /// <summary>
        /// Blocks the calling thread until the container opens; it is called only from Save and
        /// Load, which run on the worker.
        /// </summary>
        private static StorageContainer OpenContainer(StorageDevice storageDevice, string name)
        {
            IAsyncResult result = storageDevice.BeginOpenContainer(name, null, null);

            // Wait for the WaitHandle to become signaled.
            result.AsyncWaitHandle.WaitOne();

            StorageContainer container = storageDevice.EndOpenContainer(result);

            // Close the wait handle.
            result.AsyncWaitHandle.Close();

            return container;
        }
    }
}
