using System;
using System.Reflection;

namespace SyraVia.Tests
{
    /// <summary>
    /// TorsaLix.Tests.exe type method [argument ...] runs one test step (Machine.InChild) in a
    /// process of its own. TorsaLix's classes then run as in TorsaLix.exe, beside the DirectX
    /// stand-in and with the home folder and registry of the machine that started it, not the
    /// test host's.
    /// </summary>
    static class ChildProcess
    {
        [STAThread]
        static int Main(string[] args)
        {
            string[] arguments = new string[args.Length - 2];
            Array.Copy(args, 2, arguments, 0, arguments.Length);
            try
            {
                Type.GetType(args[0]).GetMethod(args[1], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new object[] { arguments });
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }
        }
    }
}
