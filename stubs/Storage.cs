// Working replacement for XNA's Microsoft.Xna.Framework.Storage, which MonoGame does not have.
// There is one device, the user's data folder (LocalApplicationData); a container is a folder of
// that name inside it, and its files are real files.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        private readonly string m_Root;

        private StorageDevice(string root) { m_Root = root; }

        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            return new CompletedResult(state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return new StorageDevice(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create));
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return new CompletedResult(displayName);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            string path = Path.Combine(m_Root, (string)result.AsyncState);
            Directory.CreateDirectory(path);
            return new StorageContainer(path);
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        private readonly string m_Path;

        internal StorageContainer(string path) { m_Path = path; }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(m_Path, file));
        }

        public Stream OpenFile(string file, FileMode mode)
        {
            return File.Open(Path.Combine(m_Path, file), mode);
        }

        public void Dispose()
        {
        }
    }
}
