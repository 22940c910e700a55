namespace WelneZo
{
    using Microsoft.Win32;
    using System.Security.Principal;

    class Program
    {
        /// <summary>
        /// Entry point; returning 0 gives the process an exit code of zero.
        /// </summary>
        static int Main()
        {
            return 0;
        }
    }
}
