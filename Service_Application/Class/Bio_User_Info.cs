/*
 * Models one enrolled user: identity, password, privilege level, card number, an enabled flag and
 * one face template with its index and length. Fingerprint templates sit in lst_finger_print as
 * Finger_Print_Information items, and lst_dev_com holds the Bio_Communication settings of the
 * devices tied to this user.
 */
using System.Collections.Generic;

namespace Service_Application.Class
{
    public class Bio_User_Info
    {
        private int _user_id;

        public int user_id
        {
            get { return _user_id; }
            set { _user_id = value; }
        }

        private string _user_number;

        public string user_number
        {
            get { return _user_number; }
            set { _user_number = value; }
        }

        private string _full_name;

        public string full_name
        {
            get { return _full_name; }
            set { _full_name = value; }
        }

        private string _password;

        public string password
        {
            get { return _password; }
            set { _password = value; }
        }
        private int _privilege;

        public int privilege
        {
            get { return _privilege; }
            set { _privilege = value; }
        }
        private string _card_number;

        public string card_number
        {
            get { return _card_number; }
            set { _card_number = value; }
        }

        private int _face_index;

        public int face_index
        {
            get { return _face_index; }
            set { _face_index = value; }
        }

        private string _face_tmpdata;

        public string face_tmpdata
        {
            get { return _face_tmpdata; }
            set { _face_tmpdata = value; }
        }

        /// <summary>
        /// Set on its own; nothing ties it to the length of face_tmpdata, so callers must keep the
        /// two in step.
        /// </summary>
        private int _face_length;

        public int face_length
        {
            get { return _face_length; }
            set { _face_length = value; }
        }

        private bool _user_enabled;

        public bool user_enabled
        {
            get { return _user_enabled; }
            set { _user_enabled = value; }
        }

        /// <summary>
        /// Public fields created empty at construction, so callers can Add straight away without a
        /// null check; a caller can still overwrite them with null.
        /// </summary>
        public List<Finger_Print_Information> lst_finger_print = new List<Finger_Print_Information>();
        /// <summary>
        /// Holds references, so one Bio_Communication object can appear in the lists of many users
        /// and a change to it shows in all of them.
        /// </summary>
        public List<Bio_Communication> lst_dev_com = new List<Bio_Communication>();
    }
 
    /// <summary>
    /// One fingerprint template: the finger index, the template text and a flag value.
    /// </summary>
    public class Finger_Print_Information
    {
        private int _finger_index;

        public int finger_index
        {
            get { return _finger_index; }
            set { _finger_index = value; }
        }

        private string _finger_tmpdata;

        public string finger_tmpdata
        {
            get { return _finger_tmpdata; }
            set { _finger_tmpdata = value; }
        }

        private int _finger_flag;

        public int finger_flag
        {
            get { return _finger_flag; }
            set { _finger_flag = value; }
        }
    }
}
