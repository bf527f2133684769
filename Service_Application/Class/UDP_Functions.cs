/*
 * Sends a text message as one UDP datagram to the IPv4 address and port passed in, using a new
 * socket for each call that the using block closes afterwards.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace Service_Application.Class
{
    public class UDP_Functions
    {
        public bool Send_UDP(String UDP_Content, String IP_Add, int Port_Number)
        {
            bool isErrorRaised = false;

            try
            {
                using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    IPAddress send_to_address = IPAddress.Parse(IP_Add);
                    IPEndPoint sending_end_point = new IPEndPoint(send_to_address, Port_Number);

                    byte[] send_buffer = Encoding.ASCII.GetBytes(UDP_Content);
                    sock.SendTo(send_buffer, sending_end_point);
                }
            }
            catch
            {
                isErrorRaised = true;
            }

            // True means an exception was caught; false means SendTo returned without one.
            return isErrorRaised;
        }
    }
}
