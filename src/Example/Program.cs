using System;

namespace Example
{
    public class Program
    {
        [STAThread]
        private static void Main()
        {
            Form1 form = new Form1();
        }
    }
}
