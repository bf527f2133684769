using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Service_Application;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service's jobs, called as its threads call them, against the stand-in devices.
    /// </summary>
    public class DeviceJobTests
    {
        /// <summary>
        /// The name is random, and xUnit builds a new instance for each test, so each test works in
        /// its own empty directory.
        /// </summary>
        private readonly string devices = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DeviceJobTests()
        {
            Directory.CreateDirectory(devices);
            // The variable is process-wide, so it holds only because the tests do not run in
            // parallel.
            Environment.SetEnvironmentVariable("ZKEM_DEVICES", devices);
            foreach (string table in new string[] { "biometric_act_logs", "biometric_access_devices", "biometric_access_logs", "biometric_access_logs_complete" })
            {
                Db.Execute("DELETE FROM " + table);
            }
            Db.ExecuteHris("DELETE FROM users");
            // User '000123' is the one that device punch "123" is expected to match after padding,
            // while '9001' keeps its own form.
            Db.ExecuteHris("INSERT INTO users VALUES ('000123','Juan','Santos','Cruz'),('9001','Maria','Lopez','Reyes')");
            Db.Execute("INSERT INTO biometric_access_devices (device_name, device_ip, device_port, device_number) VALUES ('Gate A','127.0.0.1',4370,1),('Gate B','127.0.0.2',4370,2)");
        }

        /// <summary>
        /// Program is looked up by name from the service assembly, and its jobs are reached only
        /// through reflection.
        /// </summary>
        private static readonly Type Program = typeof(MyWindowsServiceInstaller).Assembly.GetType("Service_Application.Program");

        private static void Run(string job)
        {
            Run(Activator.CreateInstance(Program), job);
        }

        /// <summary>
        /// Jobs are parameterless private instance methods; an exception inside one comes back
        /// wrapped in TargetInvocationException.
        /// </summary>
        private static void Run(object program, string job)
        {
            Program.GetMethod(job, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(program, null);
        }

        // a log that an earlier cycle failed to save
        private static void AddPending(object program, string list, object log)
        {
            ((IList)Program.GetField(list, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program)).Add(log);
        }

        /// <summary>
        /// Each row is joined with "|". Dates are cut to minutes, and DBNull prints as "", so a row
        /// with no names reads "||||".
        /// </summary>
        private static string[] Rows(string sql)
        {
            return Db.Query(sql).Rows.Cast<DataRow>().Select(r => String.Join("|", r.ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm") : v.ToString()))).ToArray();
        }

        [Fact]
        public void Save_BioLogs_stores_each_punch_with_the_employee_name_and_clears_the_device()
        {
            File.WriteAllLines(Path.Combine(devices, "127.0.0.1.logs"), new string[] {
                "123,1,0,2026-12-01 08:00:00,0",
                "9001,15,1,2026-12-01 17:30:00,0",
                "555,1,0,2026-12-01 09:00:00,0" });
            string gateA = Db.Query("SELECT device_id FROM biometric_access_devices WHERE device_name = 'Gate A'").Rows[0][0].ToString();

            object program = Activator.CreateInstance(Program);
            // The nine fields follow the layout of a saved punch: user, verify mode, in/out mode,
            // time, work code, device id and three empty names.
            AddPending(program, "Pending_BioLogs", new List<string> { "000777", "1", "0", "2026-11-30 08:00:00", "0", gateA, "", "", "" });
            // Counts this process's open descriptors as a baseline (Linux /proc).
            int sockets = Directory.GetFiles("/proc/self/fd").Length;

            Run(program, "Save_BioLogs");
            // A second run must add nothing, because the device file is already emptied and the
            // pending list is drained.
            Run(program, "Save_BioLogs");

            // Allows up to five extra descriptors over the baseline.
            Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, sockets + 5); // each UDP report closes its socket
            Assert.Equal(new string[] {
                gateA + "|000123|1|0|2026-12-01 08:00|Juan|Santos|Cruz|0",
                gateA + "|000555|1|0|2026-12-01 09:00||||0",
                gateA + "|000777|1|0|2026-11-30 08:00||||0",
                gateA + "|9001|15|1|2026-12-01 17:30|Maria|Lopez|Reyes|0" },
                Rows("SELECT device_id, user_number, verify_mode, in_out_mode, date_time, fname, mname, lname, transferred FROM biometric_access_logs_complete ORDER BY user_number"));
            // After saving, Gate A's log file is expected to be left empty.
            Assert.Equal("", File.ReadAllText(Path.Combine(devices, "127.0.0.1.logs")));
            // Gate B has no log file, so connecting to it fails; the job logs this and still saves
            // Gate A's punches.
            Assert.True(Db.Logged("Failed to connect to Gate B for Retrieving User BioLogs"));
        }

        [Fact]
        public void Retrieve_Save_Sorted_Logs_keeps_the_later_of_punches_under_five_minutes_apart()
        {
            // The 08:00 and 08:02 punches are two minutes apart with the same mode, so only 08:02
            // should be kept. The 08:12 punch is ten minutes later and has a different mode, so it
            // stays.
            Db.Execute("INSERT INTO biometric_access_logs_complete (device_id, user_number, verify_mode, in_out_mode, date_time, work_code, transferred, fname, mname, lname) VALUES " +
                "(1,'000123',1,0,'2026-12-01 08:00:00','0',0,'Juan','Santos','Cruz')," +
                "(1,'000123',1,0,'2026-12-01 08:02:00','0',0,'Juan','Santos','Cruz')," +
                "(1,'000123',1,1,'2026-12-01 08:12:00','0',0,'Juan','Santos','Cruz')," +
                "(2,'9001',15,0,'2026-12-01 08:01:00','0',0,'Maria','Lopez','Reyes')");

            object program = Activator.CreateInstance(Program);
            Type info = Program.Assembly.GetType("Service_Application.Class.Bio_Logs_Info");
            // Only user_number and date_time are set, so device id and in/out mode are expected as
            // 0 and the names as empty.
            object pending = Activator.CreateInstance(info);
            info.GetProperty("user_number").SetValue(pending, "000777");
            info.GetProperty("date_time").SetValue(pending, "2026-11-30 08:00:00");
            AddPending(program, "Pending_SortedLogs", pending);

            Run(program, "Retrieve_Save_Sorted_Logs");
            Run(program, "Retrieve_Save_Sorted_Logs");

            Assert.Equal(new string[] {
                "1|000123|0|2026-12-01 08:02|Juan|Santos|Cruz",
                "1|000123|1|2026-12-01 08:12|Juan|Santos|Cruz",
                "0|000777|0|2026-11-30 08:00|||",
                "2|9001|0|2026-12-01 08:01|Maria|Lopez|Reyes" },
                Rows("SELECT device_id, user_number, in_out_mode, date_time, fname, mname, lname FROM biometric_access_logs ORDER BY user_number, date_time"));
            // All four complete rows must end up flagged as transferred, with none left at 0.
            Assert.Equal(new string[] { "1|4" }, Rows("SELECT transferred, COUNT(*) FROM biometric_access_logs_complete GROUP BY transferred"));
        }

        [Fact]
        public void Synchronize_Biometric_User_copies_each_device_users_to_the_other()
        {
            // Ana Lim (ID 7) is on both devices, so no upload of ID 7 is expected.
            File.WriteAllLines(Path.Combine(devices, "127.0.0.1.users"), new string[] {
                "1,Juan Cruz,1234,0,1,5551,,0:1:AAAA;6:1:BBBB",
                "7,Ana Lim,,0,1,,,2:1:DDDD" });
            File.WriteAllLines(Path.Combine(devices, "127.0.0.2.users"), new string[] {
                "2,Maria Reyes,,3,1,,,3:1:CCCC",
                "7,Ana Lim,,0,1,,,2:1:DDDD" });

            Run("Synchronize_Biometric_User");

            Assert.Contains("2,Maria Reyes,,3,1,,,3:1:CCCC", File.ReadAllLines(Path.Combine(devices, "127.0.0.1.users")));
            Assert.Contains("1,Juan Cruz,1234,0,1,5551,,0:1:AAAA;6:1:BBBB", File.ReadAllLines(Path.Combine(devices, "127.0.0.2.users")));
            Assert.True(Db.Logged("Uploaded Biometric User (ID # 1) to Gate B"));
            Assert.True(Db.Logged("Uploaded Biometric User (ID # 2) to Gate A"));
            Assert.False(Db.Logged("Uploaded Biometric User (ID # 7) to Gate A"));
            // Each device is expected to be restarted after the sync.
            Assert.True(Db.Logged("Restarted Device (Name : Gate A)"));
            Assert.True(Db.Logged("Restarted Device (Name : Gate B)"));

            // with Gate A off, Gate B and Gate C still swap their users
            File.Delete(Path.Combine(devices, "127.0.0.1.users"));
            File.WriteAllLines(Path.Combine(devices, "127.0.0.3.users"), new string[] { "8,Jose Rizal,,0,1,,,1:1:EEEE" });
            Db.Execute("INSERT INTO biometric_access_devices (device_name, device_ip, device_port, device_number) VALUES ('Gate C','127.0.0.3',4370,3)");

            Run("Synchronize_Biometric_User");

            // Maria Reyes reaches Gate C, and Jose Rizal reaches Gate B.
            Assert.Contains("2,Maria Reyes,,3,1,,,3:1:CCCC", File.ReadAllLines(Path.Combine(devices, "127.0.0.3.users")));
            Assert.Contains("8,Jose Rizal,,0,1,,,1:1:EEEE", File.ReadAllLines(Path.Combine(devices, "127.0.0.2.users")));
        }
    }
}
