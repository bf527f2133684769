/*
 * Runs the built service under mono-service and talks to its UDP listener on port 11113. The test
 * sends an unknown command, then RESTART from a foreign address and from the monitor, and finally
 * stops a second instance with SIGTERM, checking the database log each time. It also checks that
 * the installer sets an automatic LocalSystem service that restarts on failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Service_Application;
using Verifide.ServiceUtils;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        [Fact]
        public void Starts_under_mono_service_restarts_on_the_monitors_udp_command_and_stops()
        {
            Db.Execute("DELETE FROM biometric_act_logs");
            Db.Execute("DELETE FROM biometric_access_devices");
            using (Process service = Start())
            using (UdpClient monitor = new UdpClient())
            using (UdpClient stranger = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                try
                {
                    // With a one-second timeout, Send returns null instead of blocking.
                    monitor.Client.ReceiveTimeout = 1000;
                    monitor.Connect(IPAddress.Loopback, 11113);
                    string answer = null;
                    // Polls up to 30 times, every 500 ms, until the listener answers. HELLO is not
                    // a known command, so the reply is "Wrong Command".
                    for (int tries = 0; answer == null && tries < 30; tries++)
                    {
                        Thread.Sleep(500);
                        answer = Send(monitor, "HELLO");
                    }
                    Assert.Equal("Wrong Command", answer);
                    Assert.True(Db.Logged("Biometric Service Application Started"));

                    // only the monitor (UDP_S_IP) may restart it
                    stranger.Client.ReceiveTimeout = 1000;
                    stranger.Connect(IPAddress.Loopback, 11113);
                    Assert.Equal("Wrong Command", Send(stranger, "RESTART"));
                    // After the stranger's RESTART, the process must still be running one second
                    // later.
                    Assert.False(service.WaitForExit(1000));

                    Assert.Equal("Service is now going to restart", Send(monitor, "RESTART"));
                    Assert.True(service.WaitForExit(20000));
                    // The monitor's RESTART is expected to end the process within 20 s, with exit
                    // code 1.
                    Assert.Equal(1, service.ExitCode);
                }
                finally
                {
                    // Runs even when an assertion fails, so no mono-service stays alive holding
                    // port 11113.
                    Kill(service);
                }
            }

            // stopped by the service manager (mono-service: SIGTERM), it ends promptly
            Db.Execute("DELETE FROM biometric_act_logs");
            using (Process service = Start())
            {
                try
                {
                    // mono-service catches SIGTERM only once OnStart has returned
                    for (int tries = 0; !CatchesSigterm(service) && tries < 30; tries++)
                    {
                        Thread.Sleep(500);
                    }
                    // Sends SIGTERM through the kill command and waits for that command to finish.
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(20000));
                    Assert.True(Db.Logged("Biometric Service Application Stopped"));
                }
                finally
                {
                    Kill(service);
                }
            }
        }

        private static Process Start()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service_Application.exe");
            string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(work);

            // --no-daemon keeps mono-service in the foreground, so this Process tracks it. -l puts
            // the lock file in a fresh directory, so runs do not collide.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(work, "service.lock") + " \"" + exe + "\"");
            start.UseShellExecute = false;
            start.WorkingDirectory = Path.GetDirectoryName(exe);
            // The device directory is the empty work directory, so there are no device files.
            start.EnvironmentVariables["ZKEM_DEVICES"] = work;
            return Process.Start(start);
        }

        private static bool CatchesSigterm(Process service)
        {
            foreach (string line in File.ReadAllLines("/proc/" + service.Id + "/status"))
            {
                if (line.StartsWith("SigCgt:"))
                {
                    // SigCgt is a hex mask in which bit n-1 stands for signal n. So 1<<14 tests
                    // signal 15, SIGTERM; for example, a mask ending in 4000 returns true.
                    return (Convert.ToUInt64(line.Substring(7).Trim(), 16) & (1UL << 14)) != 0;
                }
            }
            // False if the status file has no SigCgt line.
            return false;
        }

        private static void Kill(Process service)
        {
            // Kill is called only on a process that is still running.
            if (!service.HasExited)
            {
                service.Kill();
            }
        }

        private static string Send(UdpClient client, string command)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(command);
            client.Send(bytes, bytes.Length);
            try
            {
                IPEndPoint from = null;
                // Receive fills in the sender. A timeout throws SocketException, and that becomes
                // null.
                return Encoding.UTF8.GetString(client.Receive(ref from));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        [Fact]
        public void Installer_registers_an_automatic_LocalSystem_service_that_restarts_on_failure()
        {
            MyWindowsServiceInstaller installer = new MyWindowsServiceInstaller();

            // The installers are expected in order: the process installer first, then the service
            // installer.
            ServiceProcessInstaller process = Assert.IsType<ServiceProcessInstaller>(installer.Installers[0]);
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
            ServiceInstallerEx service = Assert.IsType<ServiceInstallerEx>(installer.Installers[1]);
            Assert.Equal("Biometric Logs Service", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(3, service.FailureActions.Count);
            Assert.All(service.FailureActions, action =>
            {
                Assert.Equal(RecoverAction.RestartService, action.Type);
                // Three restart actions, each after 60000 ms (one minute).
                Assert.Equal(60000, action.Delay);
            });
            Assert.True(service.StartOnInstall);
        }
    }
}
