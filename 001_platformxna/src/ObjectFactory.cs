/*
 * Central place to obtain and return game objects. Most types are drawn from a static Pool created
 * in Init. Spike, Player and RepelRope are instead built with new on every call and have no pool.
 * Objects from the pooled Create methods go back through FreeObject. FreeObject first lets an
 * IPoolable object run its own ReleaseToPool, then returns the object to the pool matching its
 * runtime type. Init must run before any Create method, since every pool field is null until then.
 */
using System;
using antipole;

namespace platform_xna
{
    public class ObjectFactory 
    {
        /// <summary>
        /// Capacities passed to the pools whose constructor takes one; the remaining pools use
        /// Pool's parameterless constructor.
        /// </summary>
        private const int RoomPoolSize = 4;
        private const int EnemyPoolSize = 192;
        private const int AnimationPoolSize = 512;
        private const int LavaPoolSize = 128;
        private const int ParticleEmitterPoolSize = 192;
        /// <summary>
        /// Shared capacity for the gravity model, lighting model, light sensor, barrier and laser
        /// emitter pools.
        /// </summary>
        private const int SmallPoolSize = 4;
 
        //Object pools
        private static Pool<Enemy> m_EnemyPool;
        private static Pool<Projectile> m_ProjectilePool;
        private static Pool<Lava> m_LavaPool;
        private static Pool<Background> m_BackgroundPool;
        private static Pool<Animation> m_AnimationPool;
        private static Pool<GravityModel> m_GravityModelPool;
        private static Pool<LightingModel> m_LightingModelPool;
        private static Pool<ParticleEmitter> m_ParticleEmitterPool;
        private static Pool<LightSensor> m_LightSensorPool;
        private static Pool<Barrier> m_BarrierPool;
        private static Pool<DirChangeObject> m_DirChangeObjectPool;
        private static Pool<CollectibleItem> m_CollectibleItemPool;
        private static Pool<MovingObject> m_MovingObjectPool;
        private static Pool<MovableObject> m_MovableObjectPool;
        private static Pool<Room> m_RoomPool;
        private static Pool<LaserEmitter> m_LaserEmitterPool;

        /// <summary>
        /// Builds every pool; calling it again replaces each pool field with a new, separate pool.
        /// </summary>
        public static void Init()
        {
            m_EnemyPool = new Pool<Enemy>(EnemyPoolSize);
            m_ProjectilePool = new Pool<Projectile>();
            m_LavaPool = new Pool<Lava>(LavaPoolSize);
            m_BackgroundPool = new Pool<Background>();
            m_AnimationPool = new Pool<Animation>(AnimationPoolSize);
            m_GravityModelPool = new Pool<GravityModel>(SmallPoolSize);
            m_LightingModelPool = new Pool<LightingModel>(SmallPoolSize);
            m_ParticleEmitterPool = new Pool<ParticleEmitter>(ParticleEmitterPoolSize);
            m_LightSensorPool = new Pool<LightSensor>(SmallPoolSize);
            m_BarrierPool = new Pool<Barrier>(SmallPoolSize);
            m_DirChangeObjectPool = new Pool<DirChangeObject>();
            m_CollectibleItemPool = new Pool<CollectibleItem>();
            m_MovingObjectPool = new Pool<MovingObject>();
            m_MovableObjectPool = new Pool<MovableObject>();
            m_RoomPool = new Pool<Room>(RoomPoolSize);
            m_LaserEmitterPool = new Pool<LaserEmitter>(SmallPoolSize);
        }

        /// <summary>
        /// Returns an object to its pool. ReleaseToPool runs before the pool release, so the
        /// object's own cleanup happens while it is still outside the pool. The type checks run in
        /// order and stop at the first match, so a class deriving from more than one listed type
        /// goes to the earliest one. An object of none of the listed types only gets ReleaseToPool,
        /// if it implements IPoolable, and is otherwise ignored.
        /// </summary>
        public static void FreeObject(object obj)
        {
            // A null argument fails every is check, so the call does nothing.
            if(obj is IPoolable)
            {
                var poolable = (IPoolable)obj;
                poolable.ReleaseToPool();
            }

            if(obj is Enemy)
            {
                m_EnemyPool.ReleaseObject((Enemy)obj);
                return;
            }
            if(obj is Projectile)
            {
                m_ProjectilePool.ReleaseObject((Projectile)obj);
                return;
            }
            if(obj is Lava)
            {
                m_LavaPool.ReleaseObject((Lava)obj);
                return;
            }

            if(obj is Background)
            {
                m_BackgroundPool.ReleaseObject((Background)obj);
                return;
            }

            if (obj is Animation)
            {
                m_AnimationPool.ReleaseObject((Animation)obj);
                return;
            }

            if (obj is GravityModel)
            {
                m_GravityModelPool.ReleaseObject((GravityModel)obj);
                return;
            }

            if (obj is LightingModel)
            {
                m_LightingModelPool.ReleaseObject((LightingModel)obj);
                return;
            }

            if (obj is ParticleEmitter)
            {
                m_ParticleEmitterPool.ReleaseObject((ParticleEmitter)obj);
                return;
            }

            if (obj is LightSensor)
            {
                m_LightSensorPool.ReleaseObject((LightSensor)obj);
                return;
            }

            if (obj is Barrier)
            {
                m_BarrierPool.ReleaseObject((Barrier)obj);
                return;
            }

            if (obj is DirChangeObject)
            {
                m_DirChangeObjectPool.ReleaseObject((DirChangeObject)obj);
                return;
            }

            if(obj is CollectibleItem)
            {
                m_CollectibleItemPool.ReleaseObject((CollectibleItem)obj);
                return;
            }

            if(obj is MovingObject)
            {
                m_MovingObjectPool.ReleaseObject((MovingObject)obj);
                return;
            }

            if(obj is MovableObject)
            {
                m_MovableObjectPool.ReleaseObject((MovableObject)obj);
                return;
            }

            if (obj is Room)
            {
                m_RoomPool.ReleaseObject((Room)obj);
                return;
            }

            if (obj is LaserEmitter)
            {
                m_LaserEmitterPool.ReleaseObject((LaserEmitter)obj);
            }
        }

        //Object creation

        public static Enemy CreateEnemy()
        {
            // Each pooled Create call takes one object from its pool; the object is handed back
            // through FreeObject.
            return m_EnemyPool.GetObject();
        }

        public static Projectile CreateProjectile()
        {
            return m_ProjectilePool.GetObject();
        }

        public static Lava CreateLava()
        {
            return m_LavaPool.GetObject();
        }

        public static Background CreateBackground()
        {
            return m_BackgroundPool.GetObject();
        }

        public static Animation CreateAnimation()
        {
            return m_AnimationPool.GetObject();
        }

        public static Spike CreateSpike()
        {
            // Spikes are constructed fresh each time and belong to no pool.
            return new Spike();
        }

        public static Player CreatePlayer()
        {
            // Player is likewise constructed directly rather than pooled.
            return new Player();
        }

        public static GravityModel CreateGravityModel()
        {
            return m_GravityModelPool.GetObject();
        }

        public static LightingModel CreateLightingModel()
        {
            return m_LightingModelPool.GetObject();
        }

        public static ParticleEmitter CreateParticleEmitter()
        {
            return m_ParticleEmitterPool.GetObject();
        }

        public static LightSensor CreateLightSensor()
        {
            return m_LightSensorPool.GetObject();
        }

        public static Barrier CreateBarrier()
        {
            return m_BarrierPool.GetObject();
        }

        public static DirChangeObject CreateDirChangeObject()
        {
            return m_DirChangeObjectPool.GetObject();
        }

        public static CollectibleItem CreateCollectibleItem()
        {
            return m_CollectibleItemPool.GetObject();
        }

        public static MovingObject CreateMovingObject()
        {
            return m_MovingObjectPool.GetObject();
        }

        public static MovableObject CreateMovableObject()
        {
            return m_MovableObjectPool.GetObject();
        }

        public static RepelRope CreateRepelRope()
        {
            // RepelRope also bypasses pooling.
            return new RepelRope();
        }

        public static Room CreateRoom()
        {
            // Rooms come from a pool sized by RoomPoolSize, 4.
            return m_RoomPool.GetObject();
        }

        public static LaserEmitter CreateLaserEmitter()
        {
            return m_LaserEmitterPool.GetObject();
        }
    }
}
