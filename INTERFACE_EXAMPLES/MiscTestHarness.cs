/*
 * Console harness that drives the TWIGGPRSInterface from both of its sides and prints what it
 * reports back. Main builds one interface object in a static field and then creates wrapper
 * objects whose constructors attach listeners to its GPRS and UI message events. It then pushes
 * one sample GPRS indication and one sample UI send request into the interface. Listeners are
 * attached before the samples are injected, so any event the interface raises while handling them
 * reaches a handler that prints the signal parameters.
 */
using System;
using TWIG_GPRS_Interface;

namespace INTERFACE_EXAMPLES
{
    class Program
    {
        /// <summary>
        /// Every example class reaches the interface through this static field, so it must be
        /// assigned before any of them is constructed.
        /// </summary>
        public static TWIGGPRSInterface  twiggprsinterface;
        public static TWIGGPRSInterface_to_UI_API_example twiggprsinterface_to_ui_api_example;
        public static TWIGGPRSInterface_to_GPRS_API_example twiggprsinterface_to_gprs_api_example;

        static void Main(string[] args)
        {
            twiggprsinterface = new TWIGGPRSInterface(); 
            
            // These constructors subscribe the listeners; after this, only the event's delegate
            // list holds a reference to the listener objects.
            twiggprsinterface_to_ui_api_example  = new TWIGGPRSInterface_to_UI_API_example();
            twiggprsinterface_to_gprs_api_example = new TWIGGPRSInterface_to_GPRS_API_example();
            
            // The instances are thrown away at once because each constructor does all of its work,
            // injecting its sample while it runs.
            new GPRS_to_TWIGGPRSInterface_API_example();
            new UI_to_TWIGGPRSInterface_API_example();
            // Blocks until a key is pressed so that the printed trace stays on screen.
            Console.ReadKey();
        }
    }

    /* TWIGGPRSInterface_to_GPRS_API_example */
    class GPRSEventListener
    {
        public GPRSEventListener(NewGPRSMessage newgprsmessage)
        {
            Console.WriteLine(" ENTER TCP_Server: GPRSEventListener");
            // The delegate bound to MessageReceiver keeps this listener reachable even though its
            // creator keeps no reference to it.
            newgprsmessage.newgprsmessageeventhandler += new NewGPRSMessageEventHandler(MessageReceiver);
        }
        void MessageReceiver(object sender, NewGPRSMessageEventArgs e)
        {
            Console.WriteLine(" ENTER TCP_Server: MessageReceiver");
            // The handler only reads the parameters carried by the event arguments and prints
            // three of their fields.
            GPRS_SIGNAL_PARAMS signal_params = e.signal_params;
            Console.WriteLine(" signal={0}, gprsConnectionId={1}, gprsMessage={2}", signal_params.signal,
                                                                               signal_params.gprsConnectionId,
                                                                               signal_params.gprsMessage);
            Console.WriteLine(" EXIT TCP_Server: MessageReceiver"); 

        }
    }
    class TWIGGPRSInterface_to_GPRS_API_example
    {
        public TWIGGPRSInterface_to_GPRS_API_example()
        {
            Console.WriteLine("\n ENTER TWIGGPRSInterface_to_GPRS_API_example");
            // Subscribes to the interface's GPRS message event; nothing else is done with the
            // listener.
            new GPRSEventListener(Program.twiggprsinterface.newgprsmessage);
            Console.WriteLine("\n EXIT TWIGGPRSInterface_to_GPRS_API_example");
        }
    }



    /* GPRS_to_TWIGGPRSInterface_API_example */
    class GPRS_to_TWIGGPRSInterface_API_example
    {
        public GPRS_to_TWIGGPRSInterface_API_example()
        {
            Console.WriteLine("\nENTER GPRS_to_TWIGGPRSInterface_API_example");
            GPRS_SIGNAL_PARAMS signal_params = new GPRS_SIGNAL_PARAMS();
            signal_params.signal = "NewGPRSMessageInd";
            signal_params.gprsConnectionId = "08637860";
            signal_params.gprsMessage = "BENR,0000,358123456789,08637860,#!TRG#,0001,nnn";
            // Hands the filled parameters to the interface's GPRS-side entry point, as if the
            // sample had arrived from the network side.
            Program.twiggprsinterface.GPRS_TO_TWIGGPRSInterfaceAPI(signal_params);
            Console.WriteLine("EXIT GPRS_to_TWIGGPRSInterface_API_example\n");
        }
    }


    /* UI_to_TWIGGPRSInterface_API_example */
    class UI_to_TWIGGPRSInterface_API_example
    {
        public UI_to_TWIGGPRSInterface_API_example()
        {
            Console.WriteLine(" ENTER UI_to_TWIGGPRSInterface_API_example");
            UI_SIGNAL_PARAMS signal_params = new UI_SIGNAL_PARAMS();
            signal_params.signal = "SendMPTPMessageReq";
            signal_params.gprsFixedDeviceId = "08637860";
            signal_params.mptpMessage = "?LOC";
            signal_params.message_pending = false;
            
            // Hands the sample request to the interface's UI-side entry point, the mirror of the
            // GPRS injection above.
            Program.twiggprsinterface.UI_TO_TWIGGPRSInterfaceAPI(signal_params);
            Console.WriteLine(" EXIT UI_to_TWIGGPRSInterface_API_example");
        }
    }


    class UIEventListener
    {
        public UIEventListener(NewUIMessage newuimessage)
        {
            Console.WriteLine(" UIEventListener ");
            newuimessage.newuimessageeventhandler += new NewUIMessageEventHandler(MessageReceiver); 
        }

        void MessageReceiver(object sender, NewUIMessageEventArgs e)
        {
            Console.WriteLine(" *************TWIGGPRSInterface_UI_API_example: MessageReceiver ");
            UI_SIGNAL_PARAMS signal_params = e.signal_params;
            // The signal is matched by exact string, so any other value, or a different letter
            // case, matches no case and prints nothing.
            switch (signal_params.signal)
            {
                case "NewMPTPMessageInd":
                    Console.WriteLine(" signal={0}, gprsFixedDeviceId={1}, gprsUserDeviceId={2}, mptpMessage={3}",
                                        signal_params.signal, signal_params.gprsFixedDeviceId, 
                                        signal_params.gprsUserDeviceId, signal_params.mptpMessage); 
                    break;
                case "SendMPTPMessageCnf":
                    // A confirmation prints messageSentStatus in place of the message text.
                    Console.WriteLine(" signal={0}, gprsFixedDeviceId={1}, gprsUserDeviceId={2}, messageSentStatus={3}",
                        signal_params.signal, signal_params.gprsFixedDeviceId, 
                        signal_params.gprsUserDeviceId, signal_params.messageSentStatus);
                    break;
                // An online indication prints only the signal and the two device ids.
                case "DeviceOnlineInd":
                    Console.WriteLine(" signal={0}, gprsFixedDeviceId={1}, gprsUserDeviceId={2}",
                        signal_params.signal, signal_params.gprsFixedDeviceId,
                        signal_params.gprsUserDeviceId);
                    break;
            }
        }
    }
    class TWIGGPRSInterface_to_UI_API_example
    {
        public TWIGGPRSInterface_to_UI_API_example()
        {
            Console.WriteLine(" *************UI_API: TWIGGPRSInterface_UI_API_example ");
            // Attaches the UI listener to the interface's UI message event, mirroring the GPRS
            // subscription.
            new UIEventListener(Program.twiggprsinterface.newuimessage);
        }
    }
}
