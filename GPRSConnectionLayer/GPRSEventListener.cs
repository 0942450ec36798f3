/*
 * Listens for the interface layer's "SendGPRSMessageReq" signals and sends each message, as
 * ASCII text, on the socket of the device connection whose id the signal names.
 */
using System.Collections;
using System.Net.Sockets;
using System.Text;

using TWIG_GPRS_Interface;

namespace GPRSConnectionLayer
{
    class GPRSEventListener
    {
        // Form1's two parallel lists: the socket at index i has the id at index i.
        private ArrayList sockets;
        private ArrayList connectionId_2_socket;

        public GPRSEventListener(NewGPRSMessage newgprsmessage,
                                 ref ArrayList sockets, ref ArrayList connectionId_2_socket)
        {
            this.sockets = sockets;
            this.connectionId_2_socket = connectionId_2_socket;
            newgprsmessage.newgprsmessageeventhandler += new NewGPRSMessageEventHandler(MessageReceiver);
        }

        void MessageReceiver(object sender, NewGPRSMessageEventArgs e)
        {
            GPRS_SIGNAL_PARAMS signal_params = e.signal_params;
            if (signal_params.signal != "SendGPRSMessageReq")
            {
                return;
            }
            // The device threads tag their messages with their id as a string.
            int index = 0;
            lock (sockets)  // Form1's device threads change both lists under the same lock.
            {
                foreach (object connection_id in connectionId_2_socket)
                {
                    if (connection_id.ToString() == signal_params.gprsConnectionId)
                    {
                        Socket connection = (Socket)sockets[index];
                        connection.Send(Encoding.ASCII.GetBytes(signal_params.gprsMessage));
                        break;
                    }
                    index++;
                }
            }
        }
    }
}
