using System;

namespace UsbReadOnlyGuard
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The modes are started here once their classes compile (see README.md).
            return 1;
        }
    }
}
