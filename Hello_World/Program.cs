/*
 * Runs Form1 in a Windows Forms message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace Hello_World
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
