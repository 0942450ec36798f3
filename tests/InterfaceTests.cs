/*
 * Drives one interface instance directly, playing the device side through
 * GPRS_TO_TWIGGPRSInterfaceAPI and the user side through UI_TO_TWIGGPRSInterfaceAPI, while the
 * constructor records every signal the interface raises toward the UI and toward the connection
 * layer. xUnit builds a new instance for each test, so each test has its own interface, empty
 * lists and temporary directory. Tests then read the lists by index or check only the newest
 * outgoing signal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TWIG_GPRS_Interface;
using Xunit;

namespace Tests
{
    // The interface as the programs join it: the device states go to files in the working directory.
    public class InterfaceTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor changes directory, so this keeps the
        /// directory Dispose must restore.
        /// </summary>
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        readonly TWIGGPRSInterface twiggprsinterface = new TWIGGPRSInterface();
        readonly List<UI_SIGNAL_PARAMS> uiSignals = new List<UI_SIGNAL_PARAMS>();
        readonly List<GPRS_SIGNAL_PARAMS> gprsSignals = new List<GPRS_SIGNAL_PARAMS>();

        public InterfaceTests()
        {
            // A new empty directory means no device state written by an earlier test is read back.
            Directory.SetCurrentDirectory(BuiltPrograms.NewDirectory());
            // Handlers append in the order signals are raised, so list indexes follow that order.
            twiggprsinterface.newuimessage.newuimessageeventhandler += (sender, e) => uiSignals.Add(e.signal_params);
            twiggprsinterface.newgprsmessage.newgprsmessageeventhandler += (sender, e) => gprsSignals.Add(e.signal_params);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
        }

        void FromDevice(string connectionId, string message)
        {
            GPRS_SIGNAL_PARAMS signal_params = new GPRS_SIGNAL_PARAMS();
            signal_params.signal = "NewGPRSMessageInd";
            signal_params.gprsConnectionId = connectionId;
            signal_params.gprsMessage = message;
            twiggprsinterface.GPRS_TO_TWIGGPRSInterfaceAPI(signal_params);
        }

        void FromUI(string mptpMessage, bool message_pending)
        {
            UI_SIGNAL_PARAMS signal_params = new UI_SIGNAL_PARAMS();
            signal_params.signal = "SendMPTPMessageReq";
            signal_params.gprsFixedDeviceId = "08637860";
            signal_params.mptpMessage = mptpMessage;
            signal_params.message_pending = message_pending;
            twiggprsinterface.UI_TO_TWIGGPRSInterfaceAPI(signal_params);
        }

        void AssertLastSent(string connectionId, string message)
        {
            // Looks only at the newest outgoing signal; with none sent yet the index is -1 and the
            // lookup throws.
            GPRS_SIGNAL_PARAMS sent = gprsSignals[gprsSignals.Count - 1];
            Assert.Equal("SendGPRSMessageReq", sent.signal);
            Assert.Equal(connectionId, sent.gprsConnectionId);
            Assert.Equal(message, sent.gprsMessage);
        }

        [Fact]
        public void DeviceMessagesGiveTheirUISignals()
        {
            // The assertions show the third and fourth comma fields become the user and fixed
            // device ids, and the text between the # marks the MPTP message.
            FromDevice("1", "BENR,0000,358123456789,08637860,#!TRG#,0001,nnn");
            Assert.Equal("NewMPTPMessageInd", uiSignals[0].signal);
            Assert.Equal("!TRG", uiSignals[0].mptpMessage);
            Assert.Equal("358123456789", uiSignals[0].gprsUserDeviceId);
            Assert.Equal("08637860", uiSignals[0].gprsFixedDeviceId);

            // An empty ## payload gives a signal chosen by the fifth field: 0001 here, 1000 below.
            FromDevice("1", "BENR,0000,358123456789,08637860,##,0001,nnn");
            Assert.Equal("DeviceOnlineInd", uiSignals[1].signal);

            FromDevice("1", "BENR,0000,358123456789,08637860,##,1000,nnn");
            Assert.Equal("SendMPTPMessageCnf", uiSignals[2].signal);
            Assert.True(uiSignals[2].messageSentStatus);
        }

        [Fact]
        public void InvalidMessagesAreRefusedWithoutUISignal()
        {
            // A wrong second field is answered on the same connection and raises no UI signal.
            FromDevice("3", "BENR,1234,358123456789,08637860,#!TRG#,0001,nnn");
            AssertLastSent("3", "BENR,0000,##,1001,159");
            Assert.Empty(uiSignals);

            // Only this valid message raises a UI signal; the two altered copies are each refused.
            FromDevice("3", "BENR,0000,358123456789,08637860,#!TRG#,0001,nnn");
            FromDevice("3", "BENR,0000,358123456789,08637860,#!TRG#,0001,nnn#");
            AssertLastSent("3", "BENR,0000,##,1001,159");
            FromDevice("3", "BENR,0000,358123456789,08637860,#!TRG#,00");
            AssertLastSent("3", "BENR,0000,##,1001,159");
            Assert.Single(uiSignals);
        }

        [Fact]
        public void AMessageIsParsedWholeBeforeAnotherDevicesMessage()
        {
            Thread otherDevice = null;
            // Starts the second device's message on another thread while the first is still being
            // handled, waiting up to a second; the assertions require the first device's UI signal
            // to come first with its own fields intact.
            twiggprsinterface.newgprsmessage.newgprsmessageeventhandler += (sender, e) =>
            {
                // Only the first raised signal starts the thread; later ones, including the second
                // device's replies, pass through.
                if (otherDevice == null)
                {
                    otherDevice = new Thread(() => FromDevice("2", "BENR,0000,358000000002,08600002,#!LOC#,0001,nnn"));
                    otherDevice.Start();
                    otherDevice.Join(1000);
                }
            };
            FromDevice("1", "BENR,0000,358123456789,08637860,#!TRG#,0001,nnn");
            otherDevice.Join();
            Assert.Equal("08637860", uiSignals[0].gprsFixedDeviceId);
            Assert.Equal("!TRG", uiSignals[0].mptpMessage);
            Assert.Equal("08600002", uiSignals[1].gprsFixedDeviceId);
        }

        [Fact]
        public void UIMessagesGoToTheDevicesCurrentConnection()
        {
            // Connection 7 carries the device's message, so UI messages for fixed id 08637860 are
            // sent there.
            FromDevice("7", "BENR,0000,358123456789,08637860,#!TRG#,0001,nnn");
            FromUI("?LOC", false);
            AssertLastSent("7", "BENR,0000,#?LOC#,0001,187");

            // With message_pending true, 0001 becomes 0011 and 187 becomes 188.
            FromUI("?LOC", true);
            AssertLastSent("7", "BENR,0000,#?LOC#,0011,188");
            FromDevice("7", "BENR,0000,358123456789,08637860,##,1000,nnn");
            AssertLastSent("7", "BENR,0000,##,1100,159");

            // A message from the same device on connection 8 moves later UI messages to 8.
            FromDevice("8", "BENR,0000,358123456789,08637860,##,0001,nnn");
            AssertLastSent("8", "BENR,0000,##,1100,159");
            FromUI("?LOC", false);
            AssertLastSent("8", "BENR,0000,#?LOC#,0001,187");
        }
    }
}
