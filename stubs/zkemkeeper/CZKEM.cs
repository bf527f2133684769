// Stand-in for zkemkeeper.CZKEM, the ZKTeco device SDK: no device can be had here.
// A device at address IP is two plain text files in the folder named by the environment
// variable ZKEM_DEVICES (else "devices" in the working directory):
//   IP.logs   one punch a line: enroll_number,verify_mode,in_out_mode,yyyy-MM-dd HH:mm:ss,work_code
//   IP.users  one user a line:  enroll_number,name,password,privilege,enabled(1 or 0),card_number,face_template,finger_templates
//             finger_templates: index:flag:template items joined by ';'
// A device is on when either file exists. Only the members that Service.cs calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace zkemkeeper
{
    /// <summary>
    /// Connects by checking for a device's files, then serves logs and users as queues:
    /// ReadGeneralLogData and ReadAllUserID load a file into memory, and each SSR_Get call removes
    /// and returns the first entry until the queue is empty. GetStrCardNumber reports the card of
    /// the user returned last. SetStrCardNumber must come before SSR_SetUserInfo, which stores that
    /// card and rewrites the users file.
    /// </summary>
    public class CZKEM
    {
        private string _device = null; // the connected device's files, less their extension
        private List<string> _logs = new List<string>();
        private List<string[]> _users = new List<string[]>();
        private string _card = "";      // card of the user last handed out
        private string _nextCard = "";  // card for the next SSR_SetUserInfo

        #region connection

        /// <summary>
        /// Port is never used; the real SDK opens a network connection to IPAdd on Port, while this
        /// stub only looks for files.
        /// </summary>
        public bool Connect_Net(string IPAdd, int Port)
        {
            string folder = Environment.GetEnvironmentVariable("ZKEM_DEVICES");
            string device = Path.Combine(String.IsNullOrEmpty(folder) ? "devices" : folder, IPAdd);
            _device = (File.Exists(device + ".logs") || File.Exists(device + ".users")) ? device : null;
            return _device != null;
        }

        public void Disconnect()
        {
            _device = null;
        }

        public bool EnableDevice(int dwMachineNumber, bool bFlag)
        {
            return _device != null;
        }

        public bool RefreshData(int dwMachineNumber)
        {
            return _device != null;
        }

        /// <summary>
        /// Only reports whether a device is connected; the real call reboots the device.
        /// </summary>
        public bool RestartDevice(int dwMachineNumber)
        {
            return _device != null;
        }

        /// <summary>
        /// dwStatus is ignored and the user count is always returned, whereas in the real SDK
        /// dwStatus selects which counter comes back.
        /// </summary>
        public bool GetDeviceStatus(int dwMachineNumber, int dwStatus, ref int dwValue)
        {
            if (_device == null)
            {
                return false;
            }
            dwValue = ReadUsers().Count;
            return true;
        }

        #endregion

        #region attendance logs

        public bool ReadGeneralLogData(int dwMachineNumber)
        {
            if (_device == null)
            {
                return false;
            }
            _logs = ReadLines(".logs");
            return true;
        }

        public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode,
            out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
        {
            dwEnrollNumber = "";
            dwVerifyMode = dwInOutMode = dwYear = dwMonth = dwDay = dwHour = dwMinute = dwSecond = 0;
            if (_device == null || _logs.Count == 0)
            {
                return false;
            }

            string[] punch = _logs[0].Split(',');
            _logs.RemoveAt(0);
            DateTime time = DateTime.ParseExact(punch[3], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            dwEnrollNumber = punch[0];
            dwVerifyMode = int.Parse(punch[1]);
            dwInOutMode = int.Parse(punch[2]);
            dwYear = time.Year;
            dwMonth = time.Month;
            dwDay = time.Day;
            dwHour = time.Hour;
            dwMinute = time.Minute;
            dwSecond = time.Second;
            dwWorkCode = int.Parse(punch[4]);
            return true;
        }

        public bool ClearGLog(int dwMachineNumber)
        {
            if (_device == null)
            {
                return false;
            }
            File.WriteAllText(_device + ".logs", "");
            return true;
        }

        #endregion

        #region users

        public bool ReadAllUserID(int dwMachineNumber)
        {
            if (_device == null)
            {
                return false;
            }
            _users = ReadUsers();
            return true;
        }

        public bool ReadAllTemplate(int dwMachineNumber)
        {
            return _device != null;
        }

        public bool SSR_GetAllUserInfo(int dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            dwEnrollNumber = Name = Password = "";
            Privilege = 0;
            Enabled = false;
            if (_device == null || _users.Count == 0)
            {
                return false;
            }

            string[] user = _users[0];
            _users.RemoveAt(0);
            dwEnrollNumber = user[0];
            Name = user[1];
            Password = user[2];
            Privilege = int.Parse(user[3]);
            Enabled = user[4] == "1";
            _card = user[5];
            return true;
        }

        public bool GetStrCardNumber(out string ACardNumber)
        {
            ACardNumber = _card;
            return _device != null && _card != "";
        }

        public bool GetUserFaceStr(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex, ref string TmpData, ref int TmpLength)
        {
            string[] user = FindUser(dwEnrollNumber);
            if (user == null || user[6] == "")
            {
                return false;
            }
            TmpData = user[6];
            TmpLength = TmpData.Length;
            return true;
        }

        public bool GetUserTmpExStr(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex, out int Flag, out string TmpData, out int TmpLength)
        {
            Flag = 0;
            TmpData = "";
            TmpLength = 0;
            string[] user = FindUser(dwEnrollNumber);
            string[] finger = (user == null) ? null : Fingers(user).FirstOrDefault(f => f[0] == dwFingerIndex.ToString());
            if (finger == null)
            {
                return false;
            }
            Flag = int.Parse(finger[1]);
            TmpData = finger[2];
            TmpLength = TmpData.Length;
            return true;
        }

        public bool SetStrCardNumber(string ACardNumber)
        {
            _nextCard = ACardNumber;
            return _device != null;
        }

        public bool SSR_SetUserInfo(int dwMachineNumber, string dwEnrollNumber, string Name, string Password, int Privilege, bool Enabled)
        {
            if (_device == null)
            {
                return false;
            }
            string[] user = FindUser(dwEnrollNumber) ?? new string[] { dwEnrollNumber, "", "", "", "", "", "", "" };
            user[1] = Name;
            user[2] = Password;
            user[3] = Privilege.ToString();
            user[4] = Enabled ? "1" : "0";
            user[5] = _nextCard;
            SaveUser(user);
            return true;
        }

        public bool SetUserTmpExStr(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex, int Flag, string TmpData)
        {
            string[] user = FindUser(dwEnrollNumber);
            if (user == null || String.IsNullOrEmpty(TmpData))
            {
                return false;
            }
            List<string> fingers = Fingers(user).Where(f => f[0] != dwFingerIndex.ToString()).Select(f => String.Join(":", f)).ToList();
            fingers.Add(dwFingerIndex + ":" + Flag + ":" + TmpData);
            user[7] = String.Join(";", fingers);
            SaveUser(user);
            return true;
        }

        #endregion

        #region device files

        private List<string> ReadLines(string extension)
        {
            string path = _device + extension;
            return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Trim() != "").ToList() : new List<string>();
        }

        private List<string[]> ReadUsers()
        {
            return ReadLines(".users").Select(l => l.Split(',')).ToList();
        }

        private string[] FindUser(string enrollNumber)
        {
            return (_device == null) ? null : ReadUsers().FirstOrDefault(u => u[0] == enrollNumber);
        }

        private static IEnumerable<string[]> Fingers(string[] user)
        {
            return user[7].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Split(new char[] { ':' }, 3));
        }

        private void SaveUser(string[] user)
        {
            List<string> lines = ReadUsers().Where(u => u[0] != user[0]).Select(u => String.Join(",", u)).ToList();
            lines.Add(String.Join(",", user));
            File.WriteAllLines(_device + ".users", lines);
        }

        #endregion
    }
}
