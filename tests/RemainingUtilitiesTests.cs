/*
 * Tests a set of helpers: a wrapper around a named system lock, an encoder for a week of hours,
 * two reversible string encryptions, GUID formatting, number parsing that accepts either decimal
 * separator, and an XML serializer for lists of files. The lock tests use plain Mutex objects on
 * separate threads to abandon a lock or to probe whether it is free. They do this because a mutex
 * is owned by one thread and can be taken again by that thread. Tests that create settings classes
 * or write files run inside a DataFolder using block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CymeVio;
using CymeVio.DeploymentHistory;
using CymeVio.Settings;
using Xunit;

namespace Security.Tests
{
    // The helpers without a file of their own: the named lock, the week of hours, the two
    // string encryptions, GUIDs, number conversion and the serializer.
    public class RemainingUtilitiesTests
    {
        // This thread holds the named lock while a second thread, through its own instance of the
        // same name, waits for it with the given form of WaitOne.
        private static void SecondThreadGetsTheLockOnlyAfterRelease(Action<MutexClass> wait)
        {
            // A fresh GUID in "N" form, 32 hex digits, gives each call a lock name that no other
            // test or run shares.
            string name = "Global\\cymevio-test-" + Guid.NewGuid().ToString("N");
            MutexClass first = new MutexClass(name);
            // The first instance is taken before the second thread exists, so the second thread's
            // wait has to block.
            first.WaitOne();
            ManualResetEventSlim released = new ManualResetEventSlim();
            bool waited = false;
            Thread second = new Thread(() =>
            {
                MutexClass mutex = new MutexClass(name);
                wait(mutex);
                // The event is set just before the first instance releases, so reading true here
                // shows the wait returned only after that release.
                waited = released.IsSet;
                mutex.ReleaseMutex();
            });
            second.Start();
            // The pause gives the second thread time to reach its wait, so the test covers a wait
            // that actually blocks and not one that finds the lock already free.
            Thread.Sleep(300);
            // The order matters: setting the event after ReleaseMutex would let the second thread
            // get the lock and read false.
            released.Set();
            first.ReleaseMutex();
            // The bounded Join turns a wait that never returns into a failed assert and not a hung
            // test run.
            Assert.True(second.Join(20000));
            Assert.True(waited);
        }

        [Fact]
        public void NamedLockIsSharedBetweenThreads()
        {
            // Each overload of WaitOne is covered: no argument, a string, and a 5000 ms timeout
            // that is far longer than the 300 ms the first instance holds the lock.
            SecondThreadGetsTheLockOnlyAfterRelease(mutex => mutex.WaitOne());
            SecondThreadGetsTheLockOnlyAfterRelease(mutex => mutex.WaitOne("tag"));
            SecondThreadGetsTheLockOnlyAfterRelease(mutex => mutex.WaitOne(5000));
        }

        // A thread that ends while it holds the named lock leaves it abandoned.
        private static void Abandon(string name)
        {
            // The thread ends without releasing the lock. The next Mutex wait on this name then
            // gets AbandonedMutexException, though it does own the lock.
            Thread owner = new Thread(() => new Mutex(false, name).WaitOne());
            owner.Start();
            owner.Join();
        }

        // Whether another thread can take the named lock now.
        internal static bool FreeForAnotherThread(string name)
        {
            bool got = false;
            // The probe runs on its own thread because a mutex is re-entrant for its owner, so a
            // check from the caller's thread would succeed even while the caller held the lock.
            Thread other = new Thread(() =>
            {
                using (Mutex mutex = new Mutex(false, name))
                {
                    // WaitOne(0) does not wait. An abandoned lock still counts as taken, so the
                    // exception also means the lock was free.
                    try { got = mutex.WaitOne(0); } catch (AbandonedMutexException) { got = true; }
                    // Releasing after a successful probe leaves the lock as the probe found it.
                    if (got)
                        mutex.ReleaseMutex();
                }
            });
            other.Start();
            other.Join();
            return got;
        }

        [Fact]
        public void AnAbandonedLockIsHeldOnceAndAnExpiredWaitIsReported()
        {
            using (new DataFolder())
            {
                string name = "Global\\cymevio-test-" + Guid.NewGuid().ToString("N");
                Abandon(name);
                // After the lock is abandoned, MutexClass.WaitOne must still take it without
                // throwing, and its ReleaseMutex must free it for the probe below.
                MutexClass mutex = new MutexClass(name);
                mutex.WaitOne();
                mutex.ReleaseMutex();
                Assert.True(FreeForAnotherThread(name));

                // The classes that take their named lock in their constructor release it again.
                var constructors = new Dictionary<string, System.Action>
                {
                    { "Global\\ESEC4_Crmi_AutoProtectSettings", () => new AutoProtectSettings() },
                    { "Global\\CYMEVIO_Scan", () => new Scan() },
                    { "Global\\CYMEVIO_DetectedComputers", () => new DetectedComputers() },
                    { "Global\\ESEC_CRMI_Deployment", () => new Deployment() },
                };
                // Each key is the lock name used by the constructor beside it. Abandoning that
                // lock first checks that the constructor copes with an abandoned lock and leaves
                // it free.
                foreach (KeyValuePair<string, System.Action> constructor in constructors)
                {
                    Abandon(constructor.Key);
                    constructor.Value();
                    Assert.True(FreeForAnotherThread(constructor.Key), constructor.Key);
                }

                MutexClass first = new MutexClass(name);
                first.WaitOne();
                bool obtained = true;
                // With the lock held here, a 200 ms wait on another thread must time out. obtained
                // starts as true, so a false value proves the wait returned false.
                Thread second = new Thread(() => obtained = new MutexClass(name).WaitOne(200));
                second.Start();
                second.Join();
                first.ReleaseMutex();
                Assert.False(obtained);
            }
        }

        [Fact]
        public void WeekOfHoursIsDecodedChangedAndEncoded()
        {
            // There are seven hex values, one per day, and bit h means hour h. Day 1 is 0x1, which
            // is hour 0, and day 6 is 0x800000 = 2^23, which is hour 23.
            NormalOpTimeEncoder week = new NormalOpTimeEncoder("0x0,0x1,0x0,0x0,0x0,0x0,0x800000");
            Assert.True(week[1, 0]);
            Assert.False(week[1, 1]);
            Assert.True(week.GetIsInTimeSelection(6, 23));
            // The indexer and SetIsInTimeSelection both write. They set day 0 hour 9 and clear day
            // 1 hour 0.
            week[0, 9] = true;
            week.SetIsInTimeSelection(1, 0, false);
            // Changed days are written as bare hex: day 0 is 0x200, which is bit 9, written "200",
            // and day 1 is written "0". Untouched days keep their 0x text, and every entry ends
            // with a comma.
            Assert.Equal("200,0,0x0,0x0,0x0,0x0,0x800000,", week.ToString());

            // The output, with and without 0x prefixes, parses back to the same hours.
            NormalOpTimeEncoder again = new NormalOpTimeEncoder(week.ToString());
            Assert.True(again[0, 9]);
            Assert.False(again[1, 0]);
            // Input with fewer than seven values does not keep its two set bits. It encodes as
            // seven empty days.
            Assert.Equal("0x0,0x0,0x0,0x0,0x0,0x0,0x0,", new NormalOpTimeEncoder("0x1,0x1").ToString());
        }

        [Fact]
        public void StockExDecryptsWhatItEncrypted()
        {
            StockEx stock = new StockEx();
            // The text is longer than one cipher block and holds non-ASCII characters, so padding
            // over several blocks and the text encoding are both exercised.
            string plain = "A secret longer than one block of the cipher: \u00fc\u20ac";
            string cipher = stock.SetData(plain, "pass", "salt1234", "SHA1", 2, "1234567890abcdef", 256);
            Assert.NotEqual(plain, cipher);
            // Decryption needs the same six arguments that encryption was given.
            Assert.Equal(plain, stock.GetData(cipher, "pass", "salt1234", "SHA1", 2, "1234567890abcdef", 256));
        }

        [Fact]
        public void UtilsGuidsEncryptionAndNumbers()
        {
            Utils utils = new Utils();
            string guid = utils.GenerateGUID();
            string lines = guid;
            utils.ConvertGuidToLinesFormat(ref lines);
            // GenerateGUID returns the "N" form, since ParseExact with "N" must accept it.
            // ConvertGuidToLinesFormat rewrites the string in place into the hyphenated form.
            Assert.Equal(Guid.ParseExact(guid, "N").ToString(), lines);

            string plain = "<Settings><Pass>\u00fc\u20ac</Pass></Settings>";
            string encrypted = utils.EncryptStr("k3y", plain);
            Assert.NotEqual(plain, encrypted);
            Assert.Equal(plain, utils.DecryptStr("k3y", encrypted));
            // Empty input gives an empty string, not cipher text.
            Assert.Equal("", utils.EncryptStr("k3y", ""));

            // Both "." and "," are read as the decimal point, and the sign is kept.
            Assert.Equal(12.5, Utils.SafeConvertToDouble("12.5"));
            Assert.Equal(12.5, Utils.SafeConvertToDouble("12,5"));
            Assert.Equal(-12.5, Utils.SafeConvertToDouble("-12,5"));
            // Empty or non-numeric text gives 0 and does not throw.
            Assert.Equal(0, Utils.SafeConvertToDouble(""));
            Assert.Equal(0, Utils.SafeConvertToDouble("x"));
        }

        [Fact]
        public void SerializerWritesAndReadsBack()
        {
            using (DataFolder data = new DataFolder())
            {
                Serializer serializer = new Serializer();
                List<XMLFileInfo> files = new List<XMLFileInfo> { new XMLFileInfo { RelativeName = "a.xml", XmlData = "<a />" } };
                // Serialize returns 1 when the file is written. It returns -1 when the target
                // folder does not exist, as below.
                Assert.Equal(1, serializer.Serialize(files, data.File("files.xml")));
                List<XMLFileInfo> back = (List<XMLFileInfo>)serializer.DeSerialize(typeof(List<XMLFileInfo>), data.File("files.xml"));
                Assert.Equal("a.xml", Assert.Single(back).RelativeName);
                Assert.Equal("<a />", back[0].XmlData);

                Assert.Equal(-1, serializer.Serialize(files, data.File(@"missing\files.xml")));
                // DeSerialize returns null for a file that does not exist.
                Assert.Null(serializer.DeSerialize(typeof(List<XMLFileInfo>), data.File("missing.xml")));
            }
        }
    }
}
