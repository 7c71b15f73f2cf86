/*
 * Runs the Notebook window on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace ValsaLin
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Notebook());
        }
    }
}
