using System.Collections.Generic;

namespace platform_xna
{
    /// <summary>
    /// Keeps released objects for reuse. Objects handed out are re-initialised by the caller.
    /// </summary>
    public class Pool<T> where T : class, new()
    {
        private const int DefaultSize = 16;

        private readonly Stack<T> m_Free;

        public Pool() : this(DefaultSize)
        {
        }

        public Pool(int size)
        {
            m_Free = new Stack<T>(size);
        }

        /// <summary>
        /// Hands out a free object, or a new one when none is free.
        /// </summary>
        public T GetObject()
        {
            return m_Free.Count > 0 ? m_Free.Pop() : new T();
        }

        public void ReleaseObject(T obj)
        {
            m_Free.Push(obj);
        }
    }
}
