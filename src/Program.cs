/*
 * Starts Windows Forms with visual styles and runs Form_CancelRequest, handing it the command-line
 * arguments.
 */
using System;
using System.Windows.Forms;

namespace VIES
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new Form_CancelRequest(args));
        }
    }
}
