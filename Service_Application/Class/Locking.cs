/*
 * Four shared flags, each a bool paired with its own lock object and a get/set method pair. Every
 * accessor takes only that flag's lock, so threads see each other's writes and the four flags
 * never block one another.
 */
namespace Service_Application.Class
{
    public class Locking
    {
        /// <summary>
        /// Both fields are public; only access through the methods below takes the lock.
        /// </summary>
        public object lock_Sync_Need = new object();
        /// <summary>
        /// Starts false, as do the other three flags.
        /// </summary>
        public bool Sync_Need = false;
        /// <summary>
        /// Get and set take the lock separately, so a get followed by a set is not atomic: another
        /// thread can change the flag between the two calls.
        /// </summary>
        public void set_Sync_Need(bool _Sync_Need)
        {
            lock (lock_Sync_Need)
            {
                Sync_Need = _Sync_Need;
            }
        }
        public bool get_Sync_Need()
        {
            lock (lock_Sync_Need)
            {
                return Sync_Need;
            }
        }

        public object lock_Accessing_Bio = new object();
        public bool Accessing_Bio = false;
        public void set_Accessing_Bio(bool _Accessing_Bio)
        {
            lock (lock_Accessing_Bio)
            {
                Accessing_Bio = _Accessing_Bio;
            }
        }
        public bool get_Accessing_Bio()
        {
            lock (lock_Accessing_Bio)
            {
                return Accessing_Bio;
            }
        }


        public object lock_Synchronizing = new object();
        public bool Synchronizing = false;
        public void set_Synchronizing(bool _Synchronizing)
        {
            lock (lock_Synchronizing)
            {
                Synchronizing = _Synchronizing;
            }
        }
        public bool get_Synchronizing()
        {
            lock (lock_Synchronizing)
            {
                return Synchronizing;
            }
        }

        public object lock_Processing_AntiIDLE = new object();
        public bool Processing_AntiIDLE = false;
        public void set_Processing_AntiIDLE(bool _Processing_AntiIDLE)
        {
            lock (lock_Processing_AntiIDLE)
            {
                Processing_AntiIDLE = _Processing_AntiIDLE;
            }
        }
        public bool get_Processing_AntiIDLE()
        {
            lock (lock_Processing_AntiIDLE)
            {
                return Processing_AntiIDLE;
            }
        }


    }
}
