/*
 * Starts the program by running the main station window until it is closed.
 */
using System;
using System.Windows.Forms;

namespace WaterRocketGroundStation
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainFormV2());
        }
    }
}
