/*
 * Carries one log record read from a device: the device id, the user number, verify and in/out
 * mode codes, the timestamp and work code as strings, and the user's first, middle and last name.
 * It implements IDisposable, but Dispose has an empty body, so a using block around it releases
 * nothing.
 */
using System;

namespace Service_Application.Class
{
    /// <summary>
    /// No access modifier, so the class is internal and usable only inside this assembly.
    /// </summary>
    class Bio_Logs_Info : IDisposable
    {
        private int _logs_id;

        public int logs_id
        {
            get { return _logs_id; }
            set { _logs_id = value; }
        }
        private int _device_id;

        public int device_id
        {
            get { return _device_id; }
            set { _device_id = value; }
        }
        private string _user_number;

        public string user_number
        {
            get { return _user_number; }
            set { _user_number = value; }
        }
        private int _verify_mode;

        public int verify_mode
        {
            get { return _verify_mode; }
            set { _verify_mode = value; }
        }
        private int _in_out_mode;

        public int in_out_mode
        {
            get { return _in_out_mode; }
            set { _in_out_mode = value; }
        }
        /// <summary>
        /// A string, not a DateTime, so no format is checked and comparisons sort textually.
        /// </summary>
        private string _date_time;

        public string date_time
        {
            get { return _date_time; }
            set { _date_time = value; }
        }
        private string _work_code;

        public string work_code
        {
            get { return _work_code; }
            set { _work_code = value; }
        }
        private string _fname;

        public string fname
        {
            get { return _fname; }
            set { _fname = value; }
        }

        private string _mname;

        public string mname
        {
            get { return _mname; }
            set { _mname = value; }
        }
        private string _lname;

        public string lname
        {
            get { return _lname; }
            set { _lname = value; }
        }


        public void Dispose()
        {
        }
    }
}
