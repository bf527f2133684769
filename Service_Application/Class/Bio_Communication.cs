/*
 * Holds the connection settings of one biometric device: an id, a display name, an IP address, a
 * port and a device number, each a plain settable property.
 */
namespace Service_Application.Class
{
    public class Bio_Communication
    {
        private int _device_id;

        public int device_id
        {
            get { return _device_id; }
            set { _device_id = value; }
        }
        private string _device_name;

        public string device_name
        {
            get { return _device_name; }
            set { _device_name = value; }
        }
        /// <summary>
        /// Kept exactly as assigned; nothing here checks the address format or that the port lies
        /// in 0-65535.
        /// </summary>
        private string _device_ip;

        public string device_ip
        {
            get { return _device_ip; }
            set { _device_ip = value; }
        }
        private int _device_port;

        public int device_port
        {
            get { return _device_port; }
            set { _device_port = value; }
        }
        private int _device_number;

        public int device_number
        {
            get { return _device_number; }
            set { _device_number = value; }
        }
    }
}
