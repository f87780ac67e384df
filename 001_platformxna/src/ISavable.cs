/*
 * Members for save data: a save name, filling and updating that data, and loading from another
 * ISavable.
 */
using System;

namespace platform_xna
{
    public interface ISavable
    {
        String GetSaveName();
        void UpdateSaveData();
        void InitSaveData();
        void LoadSaveData(ISavable loaded);
    }
}
