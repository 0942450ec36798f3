using System;
using System.Windows.Forms;

using TWIG_GPRS_Interface;

namespace GPRSConnectionLayer
{
    static class Program
    {
        // The one interface layer; Form1 and its device threads reach it through this field.
        public static TWIGGPRSInterface twiggprsinterface;

        [STAThread]
        static void Main()
        {
            twiggprsinterface = new TWIGGPRSInterface();
            Application.Run(new Form1());
        }
    }
}
