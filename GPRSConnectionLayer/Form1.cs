/*
 * Runs a TCP server inside a Windows Forms window. A background thread accepts connections on the
 * port in s_iPort and starts one thread for each accepted socket. Each device thread records its
 * socket and a numeric id in two parallel lists, then reads up to 1024 bytes at a time. It decodes
 * them and passes them, tagged with the id, to the interface layer as a "NewGPRSMessageInd"
 * signal. When a read fails, times out or returns zero bytes, the thread closes the socket and
 * removes the matching entries from both lists. All status text goes through UpdateTextBox, which
 * moves the write onto the UI thread.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections;

using TWIG_GPRS_Interface;

namespace GPRSConnectionLayer

{
    public partial class Form1 : Form
    {
        // Link to GPRS interface - give a method to call when GPRS message received.

        // ...set port number
        // ...and socket list to be added to when a new connection is made
        public static int s_iPort = 8484;
        /// <summary>
        /// Holds the last id handed out; it is incremented before use, so the first device gets id
        /// 1.
        /// </summary>
        public ulong connectionId = 0;

        /// <summary>
        /// Parallel to connectionId_2_socket: entry i here is the socket whose id is entry i there,
        /// so both lists must always be added to and removed from together, under a lock on sockets.
        /// </summary>
        public ArrayList sockets = new ArrayList();
        public ArrayList connectionId_2_socket = new ArrayList();

        

        private TcpListener tcplistener;                       // Listens for new connections
        private Thread      main_thread;                       // Separate thread to run in


        public Form1()
        {
            InitializeComponent();
            // Hands the interface's newgprsmessage and both lists, by reference, to a
            // GPRSEventListener.
            GPRSEventListener listener = new GPRSEventListener(
                Program.twiggprsinterface.newgprsmessage, ref sockets, ref connectionId_2_socket);

            // When the form is loaded start the listener: its window handles then exist, so the
            // listener thread's UpdateTextBox calls are moved onto the UI thread.
            this.Load += (sender, e) => StartTCPListener();
        }


        // Start the TCP listener looking for new connections
        private void StartTCPListener()
        {
            UpdateTextBox("TCPListener starting");

            // IPAddress.Any accepts connections on every local interface.
            tcplistener = new TcpListener(IPAddress.Any, s_iPort);   // Any connections on the specific port     

            // Running the accept loop on its own thread keeps the blocking AcceptSocket call off
            // the form's UI thread.
            main_thread = new Thread(new ThreadStart(MainThread));  
            main_thread.IsBackground = true;    // Ends with the window.
            main_thread.Start();
        }

        // Main listener thread
        // Just waits for new connections
        // and starts a separate thread to service each connection.

        public void MainThread()
        {
            UpdateTextBox("Main thread started");

            tcplistener.Start();    // Start the tcp listener.
            while (true)            // Wait for new connections until an exception occurs.
            {

                UpdateTextBox("Waiting connection on port=" + s_iPort);
                try
                {
                    // Blocks until a device connects; any exception here stops the listener, after
                    // which no further devices are accepted.
                    Socket connection = tcplistener.AcceptSocket();
                    Thread device_thread = new Thread(
                                                new ParameterizedThreadStart(DeviceConnectionThread));

                    // The socket travels as the thread argument and is cast back in
                    // DeviceConnectionThread.
                    device_thread.IsBackground = true;
                    device_thread.Start(connection);
                }
                catch (Exception e)
                {
                    UpdateTextBox("TCP listener exception=" + e.Message);
                    tcplistener.Stop();
                    break;
                }
            }
        }


        // Individual connection handling thread
        // Expects a socket connection as an argument
        // Adds the socket to the list of sockets

        // waits for messages from the device

        public void DeviceConnectionThread(object objData)
        {

            Socket connection = (Socket)objData;    // Convert back to socket type

            UpdateTextBox("Device connection thread started" );

            // Output some status - just to make sure we have a new connection.
            // Display the address and port its been allocated.
            string strRemoteIPPort = "Socket:  localAddr=" +
                ((IPEndPoint)(connection.LocalEndPoint)).Address.ToString() +
                " localPort=" + ((IPEndPoint)(connection.LocalEndPoint)).Port.ToString() +
                " remoteAddr=" + ((IPEndPoint)(connection.RemoteEndPoint)).Address.ToString() +
                " remotePort=" + ((IPEndPoint)(connection.RemoteEndPoint)).Port.ToString();

            UpdateTextBox(strRemoteIPPort);

            // Adds a record of current active connection
            ulong thisConnectionId;
            lock (sockets)  // Device threads add, remove and look up at the same time.
            {
                sockets.Add(connection);
                connectionId++;
                // A local copy keeps this thread's id fixed when later connections increment the
                // shared field, e.g. after a second device gets 2, the first still tags its messages
                // with 1.
                thisConnectionId = connectionId;
                UpdateTextBox("***Add connectionId={0}"+connectionId);
                connectionId_2_socket.Add(connectionId);
            }

            // Enter the main listening loop
            try
            {
                while (true)
                {
                    // Use a 140 Sec timeout. The thread is responsible for closing connections, so it would not be within the reply_wait_timeout 
                    byte[] data = new byte[1024];
                    int received = 0;
                    try
                    {
                        // 140000 ms is 140 s; a device silent that long makes Receive throw a
                        // SocketException, which ends the loop and closes the connection.
                        connection.ReceiveTimeout = 140000;
                        received = connection.Receive(data);
                    }
                    catch (SocketException e)
                    {
                        UpdateTextBox("Socket read exception=" + e.Message);
                        break;
                    }
                    // Receive returns 0 when the remote side has closed the connection.
                    if (received <= 0)
                    { // If remote socket has exited, break out of loop.
                        UpdateTextBox("No data received, EndPoint=" + connection.RemoteEndPoint);
                        break;
                    }


                    UpdateTextBox("Number of bytes="+received);
                    // Only the bytes received in this read are decoded, so a message split across
                    // reads, or several in one read, is passed on as it arrived.
                    string string_command = Encoding.ASCII.GetString(data, 0, received);

                    UpdateTextBox("Data=" + string_command);

                    // TWIG-GPRS protocol =
                    // "Signal name;data1;data2;....;.data_n;<CR>"
                    
   
                    // Send the command to GPRS interface layer.
                    GPRS_SIGNAL_PARAMS signal_params = default(GPRS_SIGNAL_PARAMS);
                    signal_params.signal              = "NewGPRSMessageInd";
                    signal_params.gprsConnectionId    = thisConnectionId.ToString();
                    signal_params.gprsMessage         = string_command;

                    // Called on this device thread, so the next Receive waits until the interface
                    // layer returns.
                    Program.twiggprsinterface.GPRS_TO_TWIGGPRSInterfaceAPI(signal_params);
                }
              

            }
            catch (Exception e)
            {
                UpdateTextBox("Unexpected exception=" + e.Message);
            }

            // Socket has been disconnected - close the connection from device

            UpdateTextBox("Disconnecting connection,  " + connection.RemoteEndPoint);

            try
            {
                // Close(1) allows up to one second for queued data to be sent before the socket is
                // closed.
                connection.Close(1);
            }
            catch (SocketException e)
            {
                UpdateTextBox("Socket disconnect exception=" + e.Message);
            }


            // Remove the socket from stored list because socket connection is ending. 
            int index = 0;
            // Matches by reference and uses the same index on both lists, which relies on them
            // staying parallel; the break also ends the foreach before it continues over the
            // modified list.
            lock (sockets)
            {
                foreach (object sock in sockets)
                {
                    if (sock == connection)
                    {
                        sockets.RemoveAt(index);
                        connectionId_2_socket.RemoveAt(index);
                        break;
                    }
                    index++;
                }
            }

            UpdateTextBox("End of device thread" );
            Thread.CurrentThread.Abort();   // Ends this thread.
        }

        // General function to output messages to text window.
        public delegate void UpdateTextBoxCallback(string strText);
        public void UpdateTextBox(string strText)
        {
            // True when called from the listener or device threads; Invoke re-runs this method on
            // the UI thread and blocks the caller until the text is appended.
            if (this.InvokeRequired)
            {
                this.richTextBoxMessages.Invoke(
                    new UpdateTextBoxCallback(this.UpdateTextBox), new object[] { strText });
            }
            else
            {
                // Each entry is prefixed with the local time and a tab, and is echoed to the
                // console as well.
                string strNewText = DateTime.Now.ToString() + "\t" + strText  +"\n";
                this.richTextBoxMessages.AppendText(strNewText);
                Console.WriteLine(strNewText);

            }
            return;
        }
        

    }
}
