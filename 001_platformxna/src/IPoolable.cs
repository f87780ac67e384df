namespace platform_xna
{
    // Interface for objects that are pieces of another object pool and need to release themselves
    internal interface IPoolable {
        /// <summary>
        /// Returns this object to the pool it came from.
        /// </summary>
        void ReleaseToPool();
    }
}
