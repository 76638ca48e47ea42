using System;
using System.Threading;
using LandetroLogging;
using System.Security.Principal;
using System.Security.AccessControl;

namespace CymeVio
{
	
	/// <summary>
	/// Creates a globally visible mutex
	/// </summary>
	public class MutexClass
	{
        // Amount of milliseconds before we log a warning about
        // waiting. There IS a chance the mutex gets permanently
        // held due to an error.
        private const int initialTimeOut = 10 * 1000;

        private Mutex m_mutex;
        private string m_mutexName;
        private string m_mutexTag;

		/// <summary>
		/// Creates a globally visible mutex which can
        /// be used to synchronize access to central resources such as the database.
        /// If you use 2 mutexes, you need to make sure you won't cause a deadlock
        /// by performing WaitOne(...) in a different order!
		/// </summary>
		/// <param name="mutexName">A name that all processes can see, that uniquely identifies the mutex</param>
		public MutexClass(string mutexName)
		{
            try
            {
                m_mutexName = mutexName;

                //We want to allow this mutex to be used under any user account.
                SecurityIdentifier sid = new SecurityIdentifier("S-1-1-0");
                MutexSecurity correctMutexSecurity = new MutexSecurity();
                MutexAccessRule rule = new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow);
                correctMutexSecurity.AddAccessRule(rule);
                bool mutexWasNew;
                m_mutex = new Mutex(false,
                    mutexName, out mutexWasNew, correctMutexSecurity);
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("Error creating mutex {0}: {1}", mutexName, e.Message);
            }
		}

        /// <summary>
        /// Waits until it's the current process's turn, since this mutex is shared between processes.
        /// </summary>
        public void WaitOne()
        {
            // Mutex should not be held longer than 10 seconds. If this turns out to be the case,
            // a warning is logged, because it is likely we will exceed execution time
            // on the queue taking this long
            if (!Wait(initialTimeOut))
            {
                // Mutex seems to be in a deadlock, because other processes should not be waiting this long.
                // Let the user know about this situation, because it will cause queue "explosion".
                // Assume the mutex is abandoned, and try again.
                LANDETROLog.LogWarning("Waited for mutex {2} for {0} seconds. Tag of the mutex owner: {1}", initialTimeOut / 1000, 
                    m_mutexTag == "" ? "Unknown" : m_mutexTag, m_mutexName);
                // Try waiting indefinitely
                Wait(Timeout.Infinite);
                LANDETROLog.LogInfo("Obtained mutex.");
            }

            // Reset the previously held tag, because we always want to set a tag when we WaitOne.
            m_mutexTag = "";
        }

        /// <summary>
        /// This overload will allow us to print a specific message when the Mutex gets held for too long,
        /// which is useful when trying to find the cause of the Mutex deadlock.
        /// </summary>
        /// <param name="tag"></param>
        public void WaitOne(string tag)
        {
            if (!Wait(initialTimeOut))
            {
                // Mutex seems to be in a deadlock, because other processes should not be waiting this long.
                // Let the user know about this situation, because it will cause queue "explosion".
                // Assume the mutex is abandoned, and try again.
                LANDETROLog.LogWarning("Waited for mutex {2} for {0} seconds. Tag of the mutex owner: {1}", initialTimeOut / 1000,
                    m_mutexTag == "" ? "Unknown" : m_mutexTag, m_mutexName);
                // Try waiting indefinitely
                Wait(Timeout.Infinite);
                LANDETROLog.LogInfo("Obtained mutex.");
            }
            // Set the new tag
            m_mutexTag = tag;
        }

        /// <summary>
        /// Returns false when the timeout passed before the mutex was obtained.
        /// </summary>
        public bool WaitOne(int timeout)
        {
            bool ok = false;
            // If the timeout is longer than initialTimeOut, wait twice, so we don't
            // print out a longer-than-initialTimeOut message to the service log.
            if (timeout > initialTimeOut)
            {
                ok = Wait(initialTimeOut);
            }
            else
            {
                ok = Wait(timeout);
            }

            if (!ok)
            {
                // Mutex seems to be in a deadlock, because other processes should not be waiting this long.
                // Let the user know about this situation, because it will cause queue "explosion".
                // Assume the mutex is abandoned, and try again.
                LANDETROLog.LogWarning("Waited for mutex {2} for {0} seconds. Tag of the mutex owner: {1}", initialTimeOut/1000,
                    m_mutexTag == "" ? "Unknown" : m_mutexTag, m_mutexName);
                // Wait the rest of the timeout
                if (timeout > initialTimeOut)
                {
                    ok = Wait(timeout - initialTimeOut);
                }
                if (ok) LANDETROLog.LogInfo("Obtained mutex.");
            }

            // Reset the previously held tag, because we always want to set a tag when we WaitOne.
            m_mutexTag = "";
            return ok;
        }

        // A wait that finds the mutex abandoned by a thread or process that ended while holding it
        // has obtained the mutex all the same: it is held once, and one ReleaseMutex frees it.
        private bool Wait(int timeout)
        {
            try
            {
                return m_mutex.WaitOne(timeout, false);
            }
            catch (AbandonedMutexException)
            {
                LANDETROLog.LogWarning("Mutex {0} was abandoned by its previous owner; it is now held by this thread.", m_mutexName);
                return true;
            }
        }

        /// <summary>
        /// Releases the mutex for the current process, since it was previously locked by that process.
        /// </summary>
        public void ReleaseMutex()
        {
            m_mutexTag = "";
            m_mutex.ReleaseMutex();
        }

        // Explicitly close out the mutex.
        internal void CloseMutex()
        {
            m_mutex.Close();
        }
	}
}
