/*
 * Turns on visual styles, then runs ReferenceStyleForm as the main window until it closes.
 */
using System;
using System.Windows.Forms;

namespace TheSessionFullCG
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ReferenceStyleForm());
        }
    }
}
