/*
 * Windows service that runs five background threads. One thread regularly pulls attendance log
 * records from the networked biometric devices through the zkemkeeper CZKEM object and inserts
 * them into the database. A second periodically copies sorted logs from the database into the main
 * logs. A third runs an anti-idle pass that disables and re-enables each device. A fourth, after
 * each 02:30 crossing, copies users found missing on some devices onto them and then restarts the
 * devices, and a fifth listens on UDP for a restart command. The device threads read and set flags
 * on one shared Locking object, and each skips its work while another's flag is raised. Every step
 * sends a "code^_^text" status message to a configured monitor address and writes a log entry
 * through dbFunctions. Failed inserts wait in in-memory pending lists and are retried head-first,
 * in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using Service_Application.Class;
using System.Configuration.Install;

using Verifide.ServiceUtils;

using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;

namespace Service_Application
{
    /// <summary>
    /// Service class and process entry point; every worker method below runs on one of the five
    /// threads started in OnStart.
    /// </summary>
    class Program : ServiceBase
    {
        /// <summary>
        /// Worker threads, one per loop method; OnStop joins each with a 10 second limit and does
        /// not abort a thread that is still running.
        /// </summary>
        protected Thread bio_thread, db_thread, IDLE_thread, BIOsync_thread, udp_thread;
        /// <summary>
        /// One stop signal per thread, created unsignaled in OnStart. Each loop polls its event
        /// with WaitOne(0) to decide whether to continue, and sleeps on it with a timeout so that
        /// Set() in OnStop ends the sleep at once.
        /// </summary>
        protected ManualResetEvent bio_shutdownEvent, db_shutdownEvent, IDLE_shutdownEvent, BIOsync_shutdownEvent, udp_shutdownEvent;

        /// <summary>
        /// Log rows whose Insert_Logs call failed, in the same nine-string layout RetrieveLogs
        /// builds. Only the bio thread reads or changes this list. It is held only in memory, so
        /// its contents are gone once the process ends.
        /// </summary>
        private List<List<string>> Pending_BioLogs = new List<List<string>>();
        /// <summary>
        /// Sorted-log entries whose Insert_Main_Logs call failed; only the db thread touches it
        /// and, like Pending_BioLogs, it lives only in memory.
        /// </summary>
        private List<Bio_Logs_Info> Pending_SortedLogs = new List<Bio_Logs_Info>();

        /// <summary>
        /// Status sender shared by all five threads; every message goes to UDP_S_IP:UDP_S_Port.
        /// </summary>
        UDP_Functions udpFunction = new UDP_Functions();
        /// <summary>
        /// Database helper shared by the threads other than the ones that create their own local
        /// instance (AntiIDLE and BIOsync_Service_Process).
        /// </summary>
        dbFunctions dbFunction = new dbFunctions();

        /// <summary>
        /// Shared flags (Accessing_Bio, Processing_AntiIDLE, Synchronizing, Sync_Need) that the
        /// three device threads check before touching the devices.
        /// </summary>
        Locking locks = new Locking();

        /// <summary>
        /// Created by the UDPListener thread and closed both at the end of that thread's loop and
        /// in OnStop; it is still null if the listener thread never reached its constructor.
        /// </summary>
        private UdpClient _udpListener = null;

        private bool _udpListenerStarted = false;
        private object _udpListenerLock = new object();

        /// <summary>
        /// Accessed under _udpListenerLock because OnStop writes it on the service thread while the
        /// listener thread reads it in its loop condition.
        /// </summary>
        private bool UDPListenerStarted
        {
            get { lock (_udpListenerLock) { return _udpListenerStarted; } }
            set { lock (_udpListenerLock) { _udpListenerStarted = value; } }
        }

        /// <summary>
        /// Monitor address read from the app settings (null when the key is absent). It is the
        /// destination of every status message and the only sender whose RESTART command the
        /// listener accepts.
        /// </summary>
        string UDP_S_IP = System.Configuration.ConfigurationManager.AppSettings["UDP_S_IP"];
        /// <summary>
        /// Port for outgoing status messages; the listener binds to a different port, 11113.
        /// </summary>
        int UDP_S_Port = 11110;

        /// <summary>
        /// Hands the service object to the service control manager, which then calls OnStart and
        /// OnStop.
        /// </summary>
        static void Main(string[] args)
        {
            ServiceBase.Run(new Program());
        }

        /// <summary>
        /// Name the service is registered and controlled under.
        /// </summary>
        public Program()
        {
            this.ServiceName = "Biometric Logs Service";
        }

        /// <summary>
        /// Each stop event is created before its thread starts because the thread's loop reads the
        /// event as soon as it runs; swapping the two steps would let a loop find the event still
        /// null.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            udpFunction.Send_UDP("4^_^Biometric Service Application Started", this.UDP_S_IP, this.UDP_S_Port);
            dbFunction.Logs_Action("Biometric Service Application Started");

            ThreadStart bio_ts = new ThreadStart(Bio_Service_Process);
            bio_shutdownEvent = new ManualResetEvent(false);
            bio_thread = new Thread(bio_ts);
            bio_thread.Start();

            ThreadStart db_ts = new ThreadStart(DB_Service_Process);
            db_shutdownEvent = new ManualResetEvent(false);
            db_thread = new Thread(db_ts);
            db_thread.Start();

            ThreadStart AntiIDLE_ts = new ThreadStart(Thread_AntiIDLE);
            IDLE_shutdownEvent = new ManualResetEvent(false);
            IDLE_thread = new Thread(AntiIDLE_ts);
            IDLE_thread.Start();

            ThreadStart BIOsync_ts = new ThreadStart(BIOsync_Service_Process);
            BIOsync_shutdownEvent = new ManualResetEvent(false);
            BIOsync_thread = new Thread(BIOsync_ts);
            BIOsync_thread.Start();

            ThreadStart UDP_ts = new ThreadStart(UDPListener);
            udp_shutdownEvent = new ManualResetEvent(false);
            udp_thread = new Thread(UDP_ts);
            udp_thread.Start();

            base.OnStart(args);
        }

        /// <summary>
        /// The listener flag is cleared first. That loop only re-checks the flag after a receive
        /// returns or times out, which takes at most 3 seconds. Each thread is then signaled and
        /// joined in turn, so a stop can wait up to 10 seconds per thread. A thread in the middle
        /// of a pass (for example Save_BioLogs) only sees its event when that pass returns to its
        /// loop.
        /// </summary>
        protected override void OnStop()
        {
            UDPListenerStarted = false;
            udpFunction.Send_UDP("4^_^Biometric Service Application Stopped", this.UDP_S_IP, this.UDP_S_Port);
            dbFunction.Logs_Action("Biometric Service Application Stopped");

            bio_shutdownEvent.Set();
            bio_thread.Join(10000);

            db_shutdownEvent.Set();
            db_thread.Join(10000);

            IDLE_shutdownEvent.Set();
            IDLE_thread.Join(10000);

            BIOsync_shutdownEvent.Set();
            BIOsync_thread.Join(10000);

            udp_shutdownEvent.Set();
            udp_thread.Join(10000);

            // Closes the socket in case the listener thread has not done so. Any exception,
            // including the one from a null _udpListener, is swallowed so that base.OnStop still
            // runs.
            try
            {
                _udpListener.Close();
            }
            catch (Exception e) { }

            base.OnStop();
        }

        /// <summary>
        /// One bio-thread pass: fetch rows from all devices, insert each, queue failures, then
        /// retry the pending queue. The retry runs after the new failures have been queued, so a
        /// row that just failed is retried right away. Example: 5 rows with 2 failed inserts give
        /// logCount 3 and two more queued rows. The final count covers only fresh inserts, not
        /// pending rows saved by the retry. Row index 0 is the user number and index 3 the
        /// timestamp.
        /// </summary>
        private void Save_BioLogs()
        {
            List<List<string>> BioLogs = RetrieveLogs();
            udpFunction.Send_UDP("0^_^User BioLogs (" + BioLogs.Count + ")", this.UDP_S_IP, this.UDP_S_Port);
            dbFunction.Logs_Action("Retrieved User BioLogs (" + BioLogs.Count + ")");

            int count = BioLogs.Count();
            int logCount = 0;
            for (int ctr = 0; ctr < count; ctr++)
            {
                if (dbFunction.Insert_Logs(BioLogs[ctr]) == false)
                {
                    Pending_BioLogs.Add(BioLogs[ctr]);
                    udpFunction.Send_UDP("2^_^Saving User BioLog (ID # " + BioLogs[ctr][0] + " - " + BioLogs[ctr][3] + ")", this.UDP_S_IP, this.UDP_S_Port);
                    dbFunction.Logs_Action("Error occurred in saving User BioLog (ID # " + BioLogs[ctr][0] + " - " + BioLogs[ctr][3] + ")");
                }
                else
                {
                    logCount = (logCount + 1);

                    udpFunction.Send_UDP("1^_^User BioLog (ID # " + BioLogs[ctr][0] + " - " + BioLogs[ctr][3] + ")", this.UDP_S_IP, this.UDP_S_Port);
                    dbFunction.Logs_Action("Saved User BioLog (ID # " + BioLogs[ctr][0] + " - " + BioLogs[ctr][3] + ")");
                }
            }

            Save_Pending_BioLogs();
            udpFunction.Send_UDP("1^_^User BioLogs (" + logCount + ")", this.UDP_S_IP, this.UDP_S_Port);
            dbFunction.Logs_Action("Saved User BioLogs (" + logCount + ")");
        }

        /// <summary>
        /// Tries only the head of the queue, because the loop breaks after its first element. If
        /// that insert succeeds, the head is removed and the method calls itself again. It stops at
        /// the first failure, so order is kept and later rows wait behind the failed one. Example:
        /// [A,B,C] with A saved and B failing leaves [B,C]. An empty queue returns without doing
        /// anything, and an exception is swallowed with the head left in place.
        /// </summary>
        private void Save_Pending_BioLogs()
        {
            bool hasError = false;
            try
            {
                foreach (List<string> lst in Pending_BioLogs)
                {
                    if (dbFunction.Insert_Logs(lst) == false)
                    {
                        hasError = true;
                    }

                    break;
                }

                if (hasError == false)
                {
                    if (Pending_BioLogs.Count > 0)
                    {
                        Pending_BioLogs.RemoveAt(0);
                        Save_Pending_BioLogs();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reuses one CZKEM object for every device in turn. An empty device list is handled like a
        /// failed lookup: nothing is read and an error is reported. A device that cannot be
        /// connected is reported and skipped, and the method returns the rows gathered from the
        /// devices that did connect.
        /// </summary>
        private List<List<string>> RetrieveLogs()
        {
            zkemkeeper.CZKEM czkem = new zkemkeeper.CZKEM();
            List<List<string>> returnLst = new List<List<string>>();

            bool hasError = false;
            List<Bio_Communication> bio_com = new List<Bio_Communication>();
            try
            {
                bio_com = dbFunction.Retrieve_Devices();
                if (bio_com.Count <= 0)
                { hasError = true; }
            }
            catch
            {
                udpFunction.Send_UDP("2^_^Retrieving Device Information for Retrieving User BioLogs", this.UDP_S_IP, this.UDP_S_Port);
                dbFunction.Logs_Action("Error occurred in retrieving device information for Retrieving User BioLogs");
                hasError = true;
            }

            if (hasError == false)
            {
                foreach (Bio_Communication bio in bio_com)
                {
                    if (czkem.Connect_Net(bio.device_ip, bio.device_port) == true)
                    {
                        // Out parameters filled by SSR_GetGeneralLogData for each record in turn.
                        string sdwEnrollNumber = "";
                        int idwVerifyMode = 0;
                        int idwInOutMode = 0;
                        int dwYear = 0;
                        int dwMonth = 0;
                        int dwDay = 0;
                        int dwHour = 0;
                        int dwMinute = 0;
                        int dwSecond = 0;
                        int dwWorkCode = 0;

                        // Disables the device while its log is read and cleared; it is re-enabled
                        // before disconnecting, including when ReadGeneralLogData fails.
                        czkem.EnableDevice(1, false);
                        if (czkem.ReadGeneralLogData(1) == true)
                        {
                            // Each successful call yields the next record from the log loaded by
                            // ReadGeneralLogData; false ends the loop once the records are used
                            // up.
                            while (czkem.SSR_GetGeneralLogData(1, out sdwEnrollNumber, out idwVerifyMode, out idwInOutMode, out dwYear, out dwMonth, out dwDay,
                            out dwHour, out dwMinute, out dwSecond, ref dwWorkCode) == true)
                            {
                                List<string> lst = new List<string>();
                                Bio_Logs_Info this_bioLogsInfo = new Bio_Logs_Info();
                                // A failed name lookup is reported, and the record is still kept
                                // with whatever this_bioLogsInfo holds.
                                try
                                {
                                    this_bioLogsInfo = dbFunction.Get_User_Fullname(sdwEnrollNumber);
                                }
                                catch
                                {
                                    udpFunction.Send_UDP("2^_^Retrieving Fullname of User (ID # " + sdwEnrollNumber + ")", this.UDP_S_IP, this.UDP_S_Port);
                                    dbFunction.Logs_Action("Error occurred in retrieving Fullname of User (ID # " + sdwEnrollNumber + ")");
                                }

                                // When the lookup leaves user_number empty, the device's
                                // enrollment number is stored instead, so the row always
                                // identifies the person in some form.
                                if (this_bioLogsInfo.user_number == "")
                                {
                                    this_bioLogsInfo.user_number = sdwEnrollNumber;
                                }

                                udpFunction.Send_UDP("0^_^User BioLog (ID # " + this_bioLogsInfo.user_number + " - " + dwYear.ToString() + "-" + dwMonth.ToString() + "-" + dwDay.ToString()
                                    + " " + dwHour.ToString() + ":" + dwMinute.ToString() + ":" + dwSecond.ToString() + ")", this.UDP_S_IP, this.UDP_S_Port);
                                dbFunction.Logs_Action("Retrieved User BioLog (ID # " + this_bioLogsInfo.user_number + " - " + dwYear.ToString() + "-" + dwMonth.ToString() + "-" + dwDay.ToString()
                                    + " " + dwHour.ToString() + ":" + dwMinute.ToString() + ":" + dwSecond.ToString() + ")");

                                // Row layout used by Insert_Logs and the pending queue: [0] user
                                // number, [1] verify mode, [2] in/out mode, [3] timestamp, [4]
                                // work code, [5] device id, [6] first, [7] middle, [8] last name.
                                // The timestamp parts are not zero-padded, so hour 7, minute 5 and
                                // second 0 give "7:5:0".
                                lst.Add(this_bioLogsInfo.user_number);
                                lst.Add(idwVerifyMode.ToString());
                                lst.Add(idwInOutMode.ToString());
                                lst.Add(dwYear.ToString() + "-" + dwMonth.ToString() + "-" + dwDay.ToString() + " " + dwHour.ToString() + ":" + dwMinute.ToString() + ":" + dwSecond.ToString());
                                lst.Add(dwWorkCode.ToString());
                                lst.Add(bio.device_id.ToString());
                                lst.Add(this_bioLogsInfo.fname);
                                lst.Add(this_bioLogsInfo.mname);
                                lst.Add(this_bioLogsInfo.lname);

                                returnLst.Add(lst);
                            }

                            // The device log is erased only after every record has been read into
                            // returnLst. Because this happens before Save_BioLogs inserts the
                            // rows, a row whose insert fails then exists only in Pending_BioLogs.
                            // RefreshData runs only when the clear succeeded.
                            if (czkem.ClearGLog(1) == true)
                            {
                                czkem.RefreshData(1);
                            }
                        }

                        czkem.EnableDevice(1, true);
                        czkem.Disconnect();
                    }
                    else
                    {
                        udpFunction.Send_UDP("2^_^Connecting to " + bio.device_name + " for Retrieving User BioLogs", this.UDP_S_IP, this.UDP_S_Port);
                        dbFunction.Logs_Action("Failed to connect to " + bio.device_name + " for Retrieving User BioLogs");
                    }
                }
            }
            else
            {
                udpFunction.Send_UDP("2^_^Retrieving User BioLogs - Device Information Error", this.UDP_S_IP, this.UDP_S_Port);
                dbFunction.Logs_Action("Unable to Retrieving User BioLogs due to error in retrieving device informations");
            }

            return returnLst;
        }

        /// <summary>
        /// Runs a pass at once, then every 30 minutes. A pass is skipped while a synchronization or
        /// anti-idle pass has its flag raised, and Accessing_Bio is raised for the duration of its
        /// own pass so that those threads wait in turn.
        /// </summary>
        private void Bio_Service_Process()
        {
            int minutes = 30;
            while (bio_shutdownEvent.WaitOne(0) == false)
            {
                if (locks.get_Synchronizing() == false && locks.get_Processing_AntiIDLE() == false)
                {
                    locks.set_Accessing_Bio(true);
                    Save_BioLogs();
                    locks.set_Accessing_Bio(false);
                }

                // Returns early when the stop event is set, so the loop condition then ends the
                // thread.
                bio_shutdownEvent.WaitOne(new TimeSpan(0, minutes, 0));
            }
        }

        /// <summary>
        /// Database-only counterpart of Save_BioLogs. It reads sorted entries, inserts each into
        /// the main logs, and queues failures before retrying the queue. It does not touch the
        /// devices, so it takes no Locking flags.
        /// </summary>
        private void Retrieve_Save_Sorted_Logs()
        {
            List<Bio_Logs_Info> lst_Logs = dbFunction.Retrieve_Sorted_List();

            udpFunction.Send_UDP("0^_^Sorted BioLogs (" + lst_Logs.Count + ")", this.UDP_S_IP, this.UDP_S_Port);
            dbFunction.Logs_Action("Retrieved Sorted User BioLogs (" + lst_Logs.Count + ")");

            int logsCount = 0;
            foreach (Bio_Logs_Info logInfo in lst_Logs)
            {
                if (dbFunction.Insert_Main_Logs(logInfo) == false)
                {
                    Pending_SortedLogs.Add(logInfo);
                    udpFunction.Send_UDP("2^_^Saving Sorted BioLog (ID # " + logInfo.user_number + " - " + logInfo.date_time + ")", this.UDP_S_IP, this.UDP_S_Port);
                    dbFunction.Logs_Action("Error occurred in saving Sorted User BioLog (ID # " + logInfo.user_number + " - " + logInfo.date_time + ")");
                }
                else
                {
                    logsCount = logsCount + 1;
                    udpFunction.Send_UDP("1^_^Sorted BioLog (ID # " + logInfo.user_number + " - " + logInfo.date_time + ")", this.UDP_S_IP, this.UDP_S_Port);
                    dbFunction.Logs_Action("Saved Sorted User BioLog (ID # " + logInfo.user_number + " - " + logInfo.date_time + ")");
                }
            }

            Save_Pending_SortedLogs();
            udpFunction.Send_UDP("1^_^Sorted BioLogs (" + logsCount + ")", this.UDP_S_IP, this.UDP_S_Port);
            dbFunction.Logs_Action("Saved Sorted User BioLogs (" + logsCount + ")");
        }

        /// <summary>
        /// Same head-first retry as Save_Pending_BioLogs: one entry per call, removed and followed
        /// by a recursive call only when its insert succeeds, with exceptions swallowed.
        /// </summary>
        private void Save_Pending_SortedLogs()
        {
            bool hasError = false;
            try
            {
                foreach (Bio_Logs_Info logInfo in Pending_SortedLogs)
                {
                    if (dbFunction.Insert_Main_Logs(logInfo) == false)
                    {
                        hasError = true;
                    }

                    break;
                }

                if (hasError == false)
                {
                    if (Pending_SortedLogs.Count > 0)
                    {
                        Pending_SortedLogs.RemoveAt(0);
                        Save_Pending_SortedLogs();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs a sorted-log pass at once, then every 60 minutes, until the stop event is set.
        /// </summary>
        private void DB_Service_Process()
        {
            int minutes = 60;
            while (db_shutdownEvent.WaitOne(0) == false)
            {
                Retrieve_Save_Sorted_Logs();
                db_shutdownEvent.WaitOne(new TimeSpan(0, minutes, 0));
            }
        }

        /// <summary>
        /// Runs every 18 minutes and skips the pass while synchronization or log retrieval has its
        /// flag raised; it raises Processing_AntiIDLE around its own pass.
        /// </summary>
        private void Thread_AntiIDLE()
        {
            int minutes = 18;
            while (IDLE_shutdownEvent.WaitOne(0) == false)
            {
                if (locks.get_Synchronizing() == false && locks.get_Accessing_Bio() == false)
                {
                    locks.set_Processing_AntiIDLE(true);
                    AntiIDLE();
                    locks.set_Processing_AntiIDLE(false);
                }

                IDLE_shutdownEvent.WaitOne(new TimeSpan(0, minutes, 0));
            }
        }

        /// <summary>
        /// For each device from the database, connects, disables and at once re-enables it, then
        /// disconnects. It uses a local dbFunctions instance rather than the shared field. A failed
        /// connection is skipped silently, and exceptions are not caught here.
        /// </summary>
        private void AntiIDLE()
        {
            zkemkeeper.CZKEM czkemBio = new zkemkeeper.CZKEM();
            dbFunctions dbFunction = new dbFunctions();
            List<Bio_Communication> bio_com = dbFunction.Retrieve_Devices();

            foreach (Bio_Communication bio in bio_com)
            {
                if (czkemBio.Connect_Net(bio.device_ip, bio.device_port))
                {
                    czkemBio.EnableDevice(1, false);
                    czkemBio.EnableDevice(1, true);
                    czkemBio.Disconnect();
                }
            }
        }

        /// <summary>
        /// Polls once per second. A sync is requested when the time 02:30 falls between the
        /// previous check and this one. Example: previous check at 02:29:59.6, now 02:30:00.5, so
        /// Last_Time is before today's 02:30 and now is at or after it, and Sync_Need is set.
        /// Because Last_Time starts at the service start time, a start after 02:30 gives no sync
        /// until the next day.
        /// </summary>
        private void BIOsync_Service_Process()
        {
            dbFunctions dbFunctions = new dbFunctions();
            DateTime Last_Time = DateTime.Now;
            while (BIOsync_shutdownEvent.WaitOne(0) == false)
            {
                try
                {
                    DateTime Current_Time = DateTime.Now;
                    if (Last_Time < Current_Time.Date.AddHours(2.5) && Current_Time >= Current_Time.Date.AddHours(2.5)) //2:30:00 AM passed since the last check
                    {
                        locks.set_Sync_Need(true);
                    }
                    Last_Time = Current_Time;

                    // Sync_Need stays set while log retrieval or the anti-idle pass has its flag
                    // raised, so a delayed sync starts on a later one-second tick once both are
                    // clear.
                    if (locks.get_Sync_Need() == true && locks.get_Accessing_Bio() == false && locks.get_Processing_AntiIDLE() == false)
                    {
                        locks.set_Synchronizing(true);
                        dbFunctions.Logs_Action("Started Synchronizing Biometrics");
                        udpFunction.Send_UDP("4^_^Started Synchronizing Biometrics", this.UDP_S_IP, this.UDP_S_Port);
                        Synchronize_Biometric_User();
                        dbFunctions.Logs_Action("Done Synchronizing Biometrics");
                        udpFunction.Send_UDP("4^_^Done Synchronizing Biometrics", this.UDP_S_IP, this.UDP_S_Port);

                        locks.set_Synchronizing(false);
                        locks.set_Sync_Need(false);
                    }

                    BIOsync_shutdownEvent.WaitOne(1000);
                }
                catch
                {
                    locks.set_Synchronizing(false);
                    locks.set_Sync_Need(false);

                    dbFunctions.Logs_Action("Failed to check Time for Sync Devices");
                    udpFunction.Send_UDP("2^_^Checking for Sync Devices", this.UDP_S_IP, this.UDP_S_Port);
                    BIOsync_shutdownEvent.WaitOne(1000);
                }
            }
        }

        /// <summary>
        /// Collects the users of each device, works out which users are missing on at least one
        /// other device, uploads those users and then restarts every device. A device that returns
        /// no users, whether from a failed connection or an empty user table, is left out of the
        /// comparison and reported as a connection failure. bio_com_users keeps the same index as
        /// All_Bio_User, so device x in the loops below is bio_com_users[x].
        /// </summary>
        private void Synchronize_Biometric_User()
        {
            List<List<Bio_User_Info>> All_Bio_User = new List<List<Bio_User_Info>>();
            List<Bio_Communication> bio_com = new List<Bio_Communication>();
            List<Bio_Communication> bio_com_users = new List<Bio_Communication>(); //the devices of All_Bio_User, in its order
            bool hasError = false;
            try
            {
                bio_com = dbFunction.Retrieve_Devices();
                if (bio_com.Count <= 0)
                { hasError = true; }
            }
            catch
            {
                udpFunction.Send_UDP("2^_^Retrieving Biometrics Information for Sync Device", this.UDP_S_IP, this.UDP_S_Port);
                dbFunction.Logs_Action("Error Occurred in Retrieving Biometrics Information for Sync Device");
                hasError = true;
            }

            if (hasError == false)
            {
                foreach (Bio_Communication bio in bio_com)
                {
                    List<Bio_User_Info> lst = RetrieveBioUser(bio);
                    if (lst.Count > 0)
                    {
                        All_Bio_User.Add(lst);
                        bio_com_users.Add(bio);
                    }
                    else
                    {
                        udpFunction.Send_UDP("2^_^Connecting to " + bio.device_name + " for Sync Device", this.UDP_S_IP, this.UDP_S_Port);
                        dbFunction.Logs_Action("Failed to connect to " + bio.device_name + " for Sync Device");
                    }
                }

                List<Bio_User_Info> lst_SameUser = new List<Bio_User_Info>();
                List<Bio_User_Info> lst_ToUpload = new List<Bio_User_Info>();
                try
                {
                    for (int i = 0; i < All_Bio_User.Count(); i++)
                    {
                        for (int y = 0; y < All_Bio_User[i].Count(); y++)
                        {
                            // The lambda captures the loop variables i and y, but FindIndex runs
                            // it within the same iteration, so it always compares against the
                            // current user.
                            Predicate<Bio_User_Info> isCurrentUser = f => f.user_number == All_Bio_User[i][y].user_number;
                            bool needToUpload = false;
                            for (int x = 0; x < All_Bio_User.Count(); x++)
                            {
                                if (i == x)
                                { } //Don't Check to Same List 
                                else
                                {
                                    // Both branches append device x, so a user picked for upload
                                    // carries every other responding device, including ones that
                                    // already hold that user. Example: devices A, B and C, with
                                    // user 7 on A and B only. Scanning A's copy gives targets
                                    // [B,C], and scanning B's copy gives [A,C]. Both copies are
                                    // queued, so C receives user 7 twice.
                                    int index = All_Bio_User[x].FindIndex(isCurrentUser);
                                    if (index < 0)
                                    {
                                        All_Bio_User[i][y].lst_dev_com.Add(bio_com_users[x]);
                                        needToUpload = true;
                                    }
                                    else
                                    {
                                        All_Bio_User[i][y].lst_dev_com.Add(bio_com_users[x]);
                                        lst_SameUser.Add(All_Bio_User[i][y]);
                                    }
                                }
                            }
                            if (needToUpload == true)
                            {
                                lst_ToUpload.Add(All_Bio_User[i][y]);
                            }
                        }
                    }
                }
                catch
                {
                    udpFunction.Send_UDP("2^_^Checking Users", this.UDP_S_IP, this.UDP_S_Port);
                    dbFunction.Logs_Action("Failed to Check Users");
                }
                udpFunction.Send_UDP("0^_^Need to Upload " + lst_ToUpload.Count + " user(s).", this.UDP_S_IP, this.UDP_S_Port);
                dbFunction.Logs_Action("Need to Upload " + lst_ToUpload.Count + " user(s).");
                // UploadBioUser ends by restarting every device, even when lst_ToUpload is empty.
                UploadBioUser(lst_ToUpload);
            }
            else
            {
                udpFunction.Send_UDP("2^_^Sync of Biometrics User", this.UDP_S_IP, this.UDP_S_Port);
                dbFunction.Logs_Action("Unable to Sync Biometrics User due to error in Retrieving Biometrics Information");
            }
        }

        /// <summary>
        /// Returns the users of one device with their password, privilege, enabled state, card
        /// number, one face template and up to ten finger templates. A failed connection gives an
        /// empty list. An exception part-way through the read returns the users read so far, and
        /// Disconnect is then not called.
        /// </summary>
        private List<Bio_User_Info> RetrieveBioUser(Bio_Communication this_biometric)
        {
            zkemkeeper.CZKEM czkemBio = new zkemkeeper.CZKEM();
            List<Bio_User_Info> lst = new List<Bio_User_Info>();

            if (czkemBio.Connect_Net(this_biometric.device_ip, this_biometric.device_port))
            {
                try
                {
                    int idwUserCount = 0;
                    // The count is fetched but not used by the read loop below, which instead runs
                    // until SSR_GetAllUserInfo returns false.
                    czkemBio.GetDeviceStatus(1, 2, ref idwUserCount);// 2 is Number of All Users recorded in the memory of the equipment

                    string sdwEnrollNumber = "";
                    string sName = "";
                    string sPassword = "";
                    string sCardnumber = "";
                    int iPrivilege = 0;
                    bool bEnabled = false;

                    //FACE
                    int idwFaceIndex = 50; //50-9
                    string tmpDataFace = "";
                    int idwFaceLength = 0;

                    //FINGER
                    int idwFingerIndex;
                    string tmpData = "";
                    int iTmpLength = 0;
                    int iFlag = 0;

                    // Both bulk reads load the device's data into the SDK's memory; the per-user
                    // Get calls below read from that copy.
                    czkemBio.ReadAllUserID(1);//read all the user information to the memory
                    czkemBio.ReadAllTemplate(1);//read all the users' template information to the memory

                    while (czkemBio.SSR_GetAllUserInfo(1, out sdwEnrollNumber, out sName, out sPassword, out iPrivilege, out bEnabled))
                    {
                        Bio_User_Info thisBioUser = new Bio_User_Info();

                        thisBioUser.user_number = sdwEnrollNumber;
                        thisBioUser.full_name = sName;
                        thisBioUser.password = sPassword;
                        thisBioUser.privilege = iPrivilege;
                        thisBioUser.user_enabled = bEnabled;

                        // Only the fixed face index 50 is read. When that face is absent, the
                        // fields are zeroed so that no data from the previous user carries over
                        // through the reused tmpDataFace.
                        if (czkemBio.GetUserFaceStr(1, sdwEnrollNumber, idwFaceIndex, ref tmpDataFace, ref idwFaceLength))//get the face templates from memory //50-9
                        {
                            thisBioUser.face_length = idwFaceLength;
                            thisBioUser.face_tmpdata = tmpDataFace;
                            thisBioUser.face_index = idwFaceIndex; //50-9
                        }
                        else
                        {
                            thisBioUser.face_length = 0;
                            thisBioUser.face_tmpdata = "";
                            thisBioUser.face_index = 0; //50-9
                        }

                        // Reads the card number of the user just returned by SSR_GetAllUserInfo;
                        // an empty string is stored when the call fails.
                        if (czkemBio.GetStrCardNumber(out sCardnumber))//get the Card Number
                        {
                            thisBioUser.card_number = sCardnumber;
                        }
                        else
                        {
                            thisBioUser.card_number = "";
                        }

                        bool isFP = false;
                        for (idwFingerIndex = 0; idwFingerIndex < 10; idwFingerIndex++)//read the finger template from memory. One User has max. 10 finger templates
                        {
                            if (czkemBio.GetUserTmpExStr(1, sdwEnrollNumber, idwFingerIndex, out iFlag, out tmpData, out iTmpLength))
                            {
                                Finger_Print_Information finger_info = new Finger_Print_Information();
                                finger_info.finger_index = idwFingerIndex;
                                finger_info.finger_tmpdata = tmpData;
                                finger_info.finger_flag = iFlag;
                                thisBioUser.lst_finger_print.Add(finger_info);
                                isFP = true;
                            }
                        }

                        // A user with no finger templates still gets one placeholder entry (index
                        // 0, empty data, flag 0), so lst_finger_print is never empty when
                        // UploadBioUser iterates it.
                        if (isFP == false)
                        {
                            Finger_Print_Information finger_info = new Finger_Print_Information();
                            finger_info.finger_index = 0;
                            finger_info.finger_tmpdata = "";
                            finger_info.finger_flag = 0;
                            thisBioUser.lst_finger_print.Add(finger_info);
                        }

                        lst.Add(thisBioUser);
                    }
                    czkemBio.Disconnect();
                }
                catch (Exception e)
                {
                    udpFunction.Send_UDP("2^_^Retrieving Users from " + this_biometric.device_name, this.UDP_S_IP, this.UDP_S_Port);
                    dbFunction.Logs_Action("Failed to retrieved biometric User from " + this_biometric.device_name);
                }
            }

            return lst;
        }

        /// <summary>
        /// Uses one CZKEM object and reconnects only when the target IP differs from the one it
        /// last worked with (tmp_ip). Example: targets [B,C] for one user, then [B,C] for the next,
        /// give connections B, C, B, C. Because tmp_ip starts as "", the first target always
        /// triggers a Disconnect and a connect. Any exception abandons the rest of the uploads, and
        /// Restart_Biometric still runs.
        /// </summary>
        private void UploadBioUser(List<Bio_User_Info> to_be_upload)
        {
            try
            {
                string tmp_ip = "";

                zkemkeeper.CZKEM czkemBio = new zkemkeeper.CZKEM();
                foreach (Bio_User_Info thisBioUser in to_be_upload)
                {
                    for (int i = 0; i < thisBioUser.lst_dev_com.Count(); i++)
                    {
                        bool isConnected = false;
                        if (tmp_ip != thisBioUser.lst_dev_com[i].device_ip)
                        {
                            czkemBio.Disconnect();
                            if (czkemBio.Connect_Net(thisBioUser.lst_dev_com[i].device_ip, thisBioUser.lst_dev_com[i].device_port))
                            {
                                isConnected = true;
                            }
                            else
                            {
                                isConnected = false;
                            }
                        }
                        else
                        {
                            isConnected = true;
                        }

                        if (isConnected == true)
                        {
                            string sdwEnrollNumber = thisBioUser.user_number;
                            string sName = thisBioUser.full_name;
                            string sPassword = thisBioUser.password;
                            string sCardnumber = thisBioUser.card_number;
                            int iPrivilege = thisBioUser.privilege;
                            bool bEnabled = thisBioUser.user_enabled;

                            //FACE
                            int idwFaceIndex = thisBioUser.face_index; //50-9
                            string tmpDataFace = thisBioUser.face_tmpdata;
                            int idwFaceLength = thisBioUser.face_length;

                            // The card number is set before SSR_SetUserInfo so that this upload
                            // includes it.
                            czkemBio.SetStrCardNumber(sCardnumber);//Before you using function SetUserInfo,set the card number to make sure you can upload it to the device
                            bool isInfo = false;
                            if (czkemBio.SSR_SetUserInfo(1, sdwEnrollNumber, sName, sPassword, iPrivilege, bEnabled))//upload user information to the device
                            {
                                isInfo = true;
                                bool isTemplate = false;
                                foreach (Finger_Print_Information fp_info in thisBioUser.lst_finger_print)
                                {
                                    int idwFingerIndex = fp_info.finger_index;
                                    string sTmpData = fp_info.finger_tmpdata;
                                    int iFlag = fp_info.finger_flag;

                                    // Each template upload is followed by RefreshData. isTemplate
                                    // records whether at least one template upload succeeded.
                                    if (czkemBio.SetUserTmpExStr(1, sdwEnrollNumber, idwFingerIndex, iFlag, sTmpData))//upload templates information to the device
                                    {
                                        isTemplate = true;
                                    }

                                    czkemBio.RefreshData(1);//the data in the device should be refreshed
                                }

                                // When user info uploads but no template does, nothing is reported
                                // for this device.
                                if (isInfo == true && isTemplate == true)
                                {
                                    udpFunction.Send_UDP("4^_^Uploaded Biometric User (ID # " + sdwEnrollNumber + ") to " + thisBioUser.lst_dev_com[i].device_name, this.UDP_S_IP, this.UDP_S_Port);
                                    dbFunction.Logs_Action("Uploaded Biometric User (ID # " + sdwEnrollNumber + ") to " + thisBioUser.lst_dev_com[i].device_name);
                                }
                            }
                            else
                            {
                                udpFunction.Send_UDP("2^_^Uploading Biometric User (ID # " + sdwEnrollNumber + ") to " + thisBioUser.lst_dev_com[i].device_name, this.UDP_S_IP, this.UDP_S_Port);
                                dbFunction.Logs_Action("Error occurred in uploading Biometric User (ID # " + sdwEnrollNumber + ") to " + thisBioUser.lst_dev_com[i].device_name);
                            }

                            // Remembers the device just used so that the next target on the same
                            // IP reuses the connection.
                            tmp_ip = thisBioUser.lst_dev_com[i].device_ip;
                        }
                        else
                        {
                            // Clearing tmp_ip forces a fresh connect attempt for the next target,
                            // even if it is the same device.
                            tmp_ip = "";
                            udpFunction.Send_UDP("2^_^Connecting to " + thisBioUser.lst_dev_com[i].device_name + " for Upload User", this.UDP_S_IP, this.UDP_S_Port);
                            dbFunction.Logs_Action("Failed to connect to " + thisBioUser.lst_dev_com[i].device_name + " for Upload User");
                        }
                    }
                }
                czkemBio.Disconnect();
            }
            catch 
            {
                udpFunction.Send_UDP("2^_^Uploading Biometric User", this.UDP_S_IP, this.UDP_S_Port);
                dbFunction.Logs_Action("Error occurred in uploading Biometric User");
            }
            Restart_Biometric();
        }

        /// <summary>
        /// Restarts every device listed in the database, connecting to each in turn with one CZKEM
        /// object. The connection is closed explicitly only after a failed restart. Exceptions are
        /// caught per device, and a failure to read the device list is caught for the whole pass.
        /// </summary>
        private void Restart_Biometric()
        {
            zkemkeeper.CZKEM czkemBio = new zkemkeeper.CZKEM();
            List<Bio_Communication> bio_com = new List<Bio_Communication>();
            try
            {
                bio_com = dbFunction.Retrieve_Devices();
                foreach (Bio_Communication bio in bio_com)
                {
                    if (czkemBio.Connect_Net(bio.device_ip, bio.device_port) == true)
                    {
                        try
                        {
                            if (czkemBio.RestartDevice(1) == false)
                            {
                                czkemBio.Disconnect();
                                udpFunction.Send_UDP("2^_^Restarting Device (Name : " + bio.device_name + ")", this.UDP_S_IP, this.UDP_S_Port);
                                dbFunction.Logs_Action("Failed to Restart Device (Name : " + bio.device_name + ")");
                            }
                            else
                            {
                                udpFunction.Send_UDP("4^_^Restarted Device (Name : " + bio.device_name + ")", this.UDP_S_IP, this.UDP_S_Port);
                                dbFunction.Logs_Action("Restarted Device (Name : " + bio.device_name + ")");
                            }
                        }
                        catch
                        {
                            udpFunction.Send_UDP("2^_^Restarting Device (Name : " + bio.device_name + ")", this.UDP_S_IP, this.UDP_S_Port);
                            dbFunction.Logs_Action("Failed in Restarting Device (Name : " + bio.device_name + ")");
                        }
                    }
                    else
                    {
                        udpFunction.Send_UDP("2^_^Connecting to " + bio.device_name + " for Device Restart", this.UDP_S_IP, this.UDP_S_Port);
                        dbFunction.Logs_Action("Failed to connect to " + bio.device_name + " for Device Restart");
                    }
                }
            }
            catch
            {
                udpFunction.Send_UDP("2^_^Retrieving Device Information for Device Restart", this.UDP_S_IP, this.UDP_S_Port);
                dbFunction.Logs_Action("Error occurred in retrieving device information for Device Restart");
            }
        }

        //Listener
        private void UDPListener()
        {
            // Binds to UDP port 11113 on all local addresses and answers each datagram. Only the
            // exact text RESTART from UDP_S_IP is accepted; any other command or sender gets
            // "Wrong Command". The flag is raised here by the listener thread itself; OnStop
            // lowers it to end the loop.
            this.UDPListenerStarted = true;

            bool ifRestarted = false;
            int port = 11113;
            this._udpListener = new UdpClient(port);
            // The 3 second timeout makes Receive return regularly, so the loop re-checks
            // UDPListenerStarted and notices a stop within about 3 seconds.
            this._udpListener.Client.ReceiveTimeout = 3000;
            // Receive overwrites this endpoint with the sender's address, and the reply below is
            // sent back to that sender.
            IPEndPoint groupEP = new IPEndPoint(IPAddress.Any, port);

            while (this.UDPListenerStarted)
            {
                try
                {
                    byte[] receivedMessage = _udpListener.Receive(ref groupEP);
                    string ip = groupEP.Address.ToString();
                    string receivedCommand = Encoding.UTF8.GetString(receivedMessage);
                    dbFunction.Logs_Action("Received UDP command (" + receivedCommand + ")");

                    // The sender's address is compared as text with the configured monitor
                    // address, and the command must match exactly, with no trimming or case
                    // folding.
                    if (receivedCommand == "RESTART" && ip == this.UDP_S_IP)
                    {
                        ifRestarted = true;
                        // Lowering the flag ends the loop after the reply is sent, which leads to
                        // the exit below.
                        this.UDPListenerStarted = false;

                        byte[] msg = System.Text.Encoding.UTF8.GetBytes("Service is now going to restart");
                        _udpListener.Send(msg, msg.Length, groupEP);
                    }
                    else
                    {
                        byte[] msg = System.Text.Encoding.UTF8.GetBytes("Wrong Command");
                        _udpListener.Send(msg, msg.Length, groupEP);
                    }
                }
                catch (SocketException se)
                {
                    // Timeouts are the normal idle case and are not reported; any other socket
                    // error is reported and the loop continues.
                    if (se.SocketErrorCode != SocketError.TimedOut)
                    {
                        udpFunction.Send_UDP("2^_^Biometric Service UDP Listener", this.UDP_S_IP, this.UDP_S_Port);
                        dbFunction.Logs_Action("Biometric UDP Listener Error - (" + se.SocketErrorCode + ") " + se.Message);
                    }
                }
            }
            _udpListener.Close();

            // After a RESTART command the process exits with code 1 without running OnStop, so
            // whether the service comes back depends on the recovery settings in the service
            // control manager.
            if (ifRestarted == true)
            {
                udpFunction.Send_UDP("4^_^Restarted Biometric Service", this.UDP_S_IP, this.UDP_S_Port);
                dbFunction.Logs_Action("Restarted Biometric Service");
                Environment.ExitCode = 1;
                Environment.Exit(1);
            }
        }
    }
}
