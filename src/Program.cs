/*
 * Hands the command-line arguments to App.Run on an STA thread, which Windows Forms requires.
 */
using System;

namespace BraveNo
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args) { App.Run(args); }
    }
}
