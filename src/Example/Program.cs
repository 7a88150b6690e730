/*
 * Constructs Form1, whose constructor runs the whole update check, then disposes it.
 */
using System;

namespace Example
{
    public class Program
    {
        [STAThread]
        private static void Main()
        {
            new Form1().Dispose();
        }
    }
}
