/*
 * Translates between a GPRS text protocol and a UI layer through two events. Incoming GPRS text
 * enters at GPRS_TO_TWIGGPRSInterfaceAPI or ParseGprsMessage and is split into header, payload and
 * trailer. If its header and key match, it is acknowledged to the device and reported to the UI
 * through the NewUIMessage event; otherwise a rejection reply is sent. Outgoing UI payloads enter
 * at UI_TO_TWIGGPRSInterfaceAPI, get a termination code and a one-byte sum, and are raised on the
 * NewGPRSMessage event. A file named by the fixed device id keeps the pending flag and last
 * connection id between messages, and the sending and parsing methods lock the instance because
 * they share its fields.
 */
using System;
using System.Runtime.CompilerServices;

namespace TWIG_GPRS_Interface
{
    /// <summary>
    /// Carries one signal between this class and the UI in both directions: inbound,
    /// ParseGprsMessage fills the signal name, ids, payload and messageSentStatus; outbound,
    /// UI_TO_TWIGGPRSInterfaceAPI reads only gprsFixedDeviceId, mptpMessage and message_pending.
    /// </summary>
    public struct UI_SIGNAL_PARAMS
    {
        public string signal;   //it is the signal name
        public string mptpMessage;  // mptp message send by tracker
        public string gprsFixedDeviceId;  //the device id of the device
        public string gprsUserDeviceId;  //the user id of the device
        public bool messageSentStatus; //the status of the send signal
        public bool message_pending; //tells where there are message pending
    }
    /// <summary>
    /// Carries one raw protocol text with the connection it came from or goes to; on the outbound
    /// path signal is set to "SendGPRSMessageReq".
    /// </summary>
    public struct GPRS_SIGNAL_PARAMS
    {
        public string signal;
        public string gprsConnectionId;
        public string gprsMessage;
    }
    public class NewUIMessageEventArgs : EventArgs
    {
        public UI_SIGNAL_PARAMS signal_params;
        public NewUIMessageEventArgs(UI_SIGNAL_PARAMS signal_params)
        {
            this.signal_params = signal_params;
        }

    }
    public class NewGPRSMessageEventArgs : EventArgs
    {
        public GPRS_SIGNAL_PARAMS signal_params;
        public NewGPRSMessageEventArgs(GPRS_SIGNAL_PARAMS signal_params)
        {
            this.signal_params = signal_params;
        }
    }

    public delegate void NewUIMessageEventHandler(object sender, NewUIMessageEventArgs e);

    public class NewUIMessage
    {
        public event NewUIMessageEventHandler newuimessageeventhandler;

        /// <summary>
        /// Calls subscribers synchronously on the caller's thread; with no subscriber the message
        /// is dropped.
        /// </summary>
        public virtual void NotifyNewUIMessage(NewUIMessageEventArgs e)
        {
            if (newuimessageeventhandler != null)
            {
                newuimessageeventhandler(this, e);
            }
        }
    }
    public delegate void NewGPRSMessageEventHandler(object sender, NewGPRSMessageEventArgs e);

    public class NewGPRSMessage
    {
        public event NewGPRSMessageEventHandler newgprsmessageeventhandler;

        /// <summary>
        /// Raised for every outgoing text; without a subscriber nothing reaches the device.
        /// </summary>
        public virtual void NotifyNewGPRSMessage(NewGPRSMessageEventArgs e)
        {
            if (newgprsmessageeventhandler != null)
            {
                newgprsmessageeventhandler(this, e);
            }
        }

    }

    public class TWIGGPRSInterface
    {
        public NewUIMessage newuimessage;
        public NewGPRSMessage newgprsmessage;
        /// <summary>
        /// Connection of the device being addressed: set from each inbound message, replaced from
        /// the device file before a UI-originated send, and written back to that file.
        /// </summary>
        private string gprsConnectionId;  
        public string termination_code;
        public string gprsFixedDeviceId;   
        public string mptpMessage;   
        /// <summary>
        /// Last pending flag passed to SendGprsMessage; for message type 1 it becomes
        /// message_pending and picks the termination code.
        /// </summary>
        public bool ui_message_pending;   
        /// <summary>
        /// Whether the device has a UI message waiting; saved in the device file and reported in
        /// acknowledgments as 1100 rather than 1000.
        /// </summary>
        public bool message_pending;   

        private string gprsMessage;   
        /// <summary>
        /// These fields are filled by ProcessMessage from the latest inbound text; header_id and
        /// code_key alone decide validity.
        /// </summary>
        private string header_id;
        private string code_key;
        private string gprsUserDeviceId;
        private string term_code;
        private string crc;

        public TWIGGPRSInterface()
        {
            newuimessage = new NewUIMessage();
            newgprsmessage = new NewGPRSMessage();
        }
        public void TWIGGPRSInterface_TO_UIAPI(UI_SIGNAL_PARAMS signal_params)
        {
            Console.WriteLine(" *************ENTER TWIGGPRSInterface_TO_UIAPI");
            Console.WriteLine(" values {0}, {1}, {2}, {3}",signal_params.signal, signal_params.gprsFixedDeviceId, signal_params.gprsUserDeviceId, signal_params.mptpMessage);

            NewUIMessageEventArgs e = new NewUIMessageEventArgs(signal_params);
            newuimessage.NotifyNewUIMessage(e);
            Console.WriteLine(" EXIT TWIGGPRSInterface_TO_UIAPI");
        }
        // One message at a time: the device threads and the UI share this instance's fields.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UI_TO_TWIGGPRSInterfaceAPI(UI_SIGNAL_PARAMS signal_params)
        {
            // The fixed id names the device file from which TerminationCode reads the stored
            // connection id, so it must be set before sending.
            gprsFixedDeviceId = signal_params.gprsFixedDeviceId;
            SendGprsMessage(signal_params.mptpMessage, signal_params.message_pending, 1);
        }

        public void TWIGGPRSInterface_TO_GPRSAPI(string gprsConnectionId, string gprsMessage) 
		{
            GPRS_SIGNAL_PARAMS signal_params;
            signal_params.signal = "SendGPRSMessageReq";
            signal_params.gprsConnectionId = gprsConnectionId;
            signal_params.gprsMessage = gprsMessage;
            NewGPRSMessageEventArgs e = new NewGPRSMessageEventArgs(signal_params);
            newgprsmessage.NotifyNewGPRSMessage(e);
        }

        public void GPRS_TO_TWIGGPRSInterfaceAPI(GPRS_SIGNAL_PARAMS signal_params)
        {
            ParseGprsMessage(signal_params.gprsConnectionId, signal_params.gprsMessage);
        }
        
        /// <summary>
        /// Expects at least two lines, a Boolean text and then a connection id, as WriteData writes
        /// them; a missing file returns false and leaves both fields unchanged.
        /// </summary>
        public bool ReadData(string file_name)
        {
            if (System.IO.File.Exists(file_name) == true)
            {
                string[] data_lines = System.IO.File.ReadAllLines(file_name);
                message_pending = Convert.ToBoolean(data_lines[0]);
                gprsConnectionId = data_lines[1];
                
                return true;
            }
            else
            {
                return false;
            }
        }
        
        public void WriteData(string file_name)
        {
            string[] data_lines = { Convert.ToString(message_pending), gprsConnectionId };
            System.IO.File.WriteAllLines(file_name, data_lines);
        }

        /// <summary>
        /// The device id comes from inbound text and is used as a file name in the working
        /// directory; empty names, dot names and names with invalid characters such as path
        /// separators are refused, and then no file is read or written.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0
                && name != "." && name != "..";
        }

        /// <summary>
        /// Type 0 acknowledges an inbound message and type 1 carries a UI payload; any other value
        /// gives 1001 without touching the device file.
        /// </summary>
        private string TerminationCode(int message_type)
        {
            bool device_file_ok = IsPlainFileName(gprsFixedDeviceId);
            if (message_type == 0) 
            {
                if (device_file_ok)
                {
                    // The device's own message gives its current connection, not the stored one.
                    string current_connection_id = gprsConnectionId;
                    ReadData(gprsFixedDeviceId);
                    gprsConnectionId = current_connection_id;
                    WriteData(gprsFixedDeviceId);
                }
                // For example, a stored flag of true gives 1100, telling the device a UI message
                // is waiting.
                if (message_pending == true) {
                    return "1100";       
                }
                else {
                    return "1000";
                }
            }
            else if (message_type == 1) 
            {
                if (device_file_ok)
                {
                    // Reading restores the stored connection id, which SendGprsMessage then uses
                    // to reach the device; without a file the last inbound connection is used.
                    ReadData(gprsFixedDeviceId);
                }
                // The UI's flag replaces the stored one and is saved, so the next acknowledgment
                // to this device reports it.
                message_pending = ui_message_pending;
                if (device_file_ok)
                {
                    WriteData(gprsFixedDeviceId);
                }
                if (ui_message_pending == true) {
                    return "0011";       
                }
                else {
                    return "0001";
                }
            }
            else
            {
                return "1001";
            }
        }

        /// <summary>
        /// Sums character codes and keeps the low eight bits: "AB" gives 65+66=131, and a sum of
        /// 300 gives 300 &amp; 0xff = 44. Convert.ToByte throws OverflowException for any character
        /// above 255.
        /// </summary>
        private int Checksum(string message)
        {
            int result = 0;
            int index;
            byte byte_int;
            for (index = 0; index < message.Length; index++)
            {
                byte_int = Convert.ToByte(message[index]); 
                result = result + byte_int;
            }
            int crc = (result & 0xff);
            return crc;
        }

        private string CreateMessage(string mptpMessage, string term_code)
        {
            // For payload "X" and code 1000 this builds "BENR,0000,#X#,1000,"; the trailing comma
            // separates the sum appended after it.
            string[] message_parts = { "BENR,0000,#",  mptpMessage, "#,", term_code, "," }; 
            string gprsMessage = string.Concat(message_parts);
            return gprsMessage;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SendGprsMessage(string mptpMessage, bool ui_message_pending, int message_type)
        {
            // Kept on the instance because TerminationCode reads it for type 1.
            this.ui_message_pending = ui_message_pending;
            string term_code = TerminationCode(message_type);
            string gprsMessage = CreateMessage(mptpMessage, term_code);

            // The sum covers the whole framed text including its trailing comma and is appended in
            // decimal without padding, so 131 becomes "131".
            int crc = Checksum(gprsMessage);
            string crcString = Convert.ToString(crc, 10);
            string[] message_parts = {gprsMessage, crcString}; 
            gprsMessage = string.Concat(message_parts);
            // gprsConnectionId may just have been replaced from the device file by
            // TerminationCode.
            TWIGGPRSInterface_TO_GPRSAPI(gprsConnectionId, gprsMessage);
        }

        private bool IsMessageValid()
        {
            if (header_id == "BENR")
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        private bool IsCodeKeyValid()
        {
            if (code_key == "0000")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// For "BENR,0000,u,f,#hi#,1000,77" the '#' split gives "BENR,0000,u,f,", "hi" and
        /// ",1000,77"; the header yields id BENR, key 0000, user u and fixed f, and the trailer
        /// yields code 1000 and sum 77.
        /// </summary>
        private void ProcessMessage()
        {
            Console.WriteLine("\nENTER processMessage");
            header_id = null;   // A message that is not read below is not valid.
            code_key = null;
            char[] delimeter = {'#'};
            string[] part_split1 = gprsMessage.Split(delimeter);
            int part_count1 = part_split1.GetLength(0);
            Console.WriteLine(" part_count1={0}", part_count1);
            // Anything other than exactly two '#' marks leaves header_id null, so the message is
            // rejected.
            if (part_count1 != 3)
            {
                Console.WriteLine("EXIT processMessage");
                return;
            }

            char[] delimeter2 = {','};
            string[] header_parts = part_split1[0].Split(delimeter2);
            Console.WriteLine(" header_parts={0}", string.Join(",", header_parts));

            Console.WriteLine(" message={0}", part_split1[1]);

            string[] post_part_split = part_split1[2].Split(delimeter2);
            int post_part_count = post_part_split.GetLength(0);
            Console.WriteLine(" post_part_count={0}", post_part_count);
            Console.WriteLine(" post_parts={0}", string.Join(",", post_part_split));

            if (gprsMessage.Length > 0) 
            {
                // Needs at least four header fields and three trailer fields, or the validity
                // fields stay null; the first trailer field is empty because a comma follows the
                // second '#'.
                if ((header_parts.Length > 3) && (post_part_count > 2)) 
                {
                    header_id = header_parts[0];
                    code_key =  header_parts[1];
                    Console.WriteLine("header_id={0},code_key={1}", header_id, code_key);

                    gprsUserDeviceId = header_parts[2];
                    gprsFixedDeviceId = header_parts[3];

                    term_code =  post_part_split[1];
                    crc =  post_part_split[2];
                    Console.WriteLine("term_code={0},crc={1}", term_code, crc);

                    int first_index = gprsMessage.IndexOf("#"); 
                    int last_index = gprsMessage.IndexOf("#", first_index+1); 
                    // Adjacent '#' marks mean an empty payload, which ParseGprsMessage reads as a
                    // confirmation or an online notice.
                    if ((last_index - first_index) > 1)
                    {
                        mptpMessage = part_split1[1];
                    }
                    else
                    {
                        mptpMessage = "";
                    }
                }
            }
            Console.WriteLine("EXIT processMessage");
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ParseGprsMessage(string gprsConnectionId, string gprsMessage)
        {
            Console.WriteLine("ENTER ParseGprsMessage");
            this.gprsConnectionId = gprsConnectionId;
            this.gprsMessage = gprsMessage;
            UI_SIGNAL_PARAMS ui_signal_params = new UI_SIGNAL_PARAMS();

            // ProcessMessage works on the fields just set and may replace gprsFixedDeviceId, which
            // the acknowledgment then uses as the device file name.
            ProcessMessage();

            bool valid_message = IsMessageValid();

            bool valid_keycode = IsCodeKeyValid();

            Console.WriteLine(" valid_message={0}, valid_keycode={1}", valid_message, valid_keycode);

            if (valid_message && (valid_keycode != false))
            {
                Console.WriteLine("valid_message && valid_keycode");
                // Acknowledges before the UI is notified; this also resets ui_message_pending to
                // false and, through TerminationCode, saves the new connection id in the device
                // file.
                SendGprsMessage("", false, 0);

                ui_signal_params.gprsFixedDeviceId = gprsFixedDeviceId;
                ui_signal_params.gprsUserDeviceId = gprsUserDeviceId;

                // A non-empty payload is a device message; an empty one with code 1000 or 1100
                // confirms an earlier send, and any other code is reported as the device coming
                // online.
                if (mptpMessage.Length > 0) 
                {
                    ui_signal_params.signal = "NewMPTPMessageInd";
                    ui_signal_params.mptpMessage = mptpMessage;
                }
                else if ((term_code == "1000") || (term_code == "1100"))
                {
                    ui_signal_params.signal = "SendMPTPMessageCnf";
                    ui_signal_params.messageSentStatus = true;
                }
                else
                {
                    ui_signal_params.signal = "DeviceOnlineInd";
                }
                TWIGGPRSInterface_TO_UIAPI(ui_signal_params);
            }
            else
            {
                // Sends a reply with code 1001 to the same connection, and the UI is not told.
                SendGprsMessage("", false, 2);
            }

            Console.WriteLine("EXIT ParseGprsMessage");
        }
    }
}
