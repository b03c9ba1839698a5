using System;
using System.Reflection;

namespace Host
{
    /// <summary>
    /// Plays the native host: calls the public static int Method(string) entry points of
    /// SnagItADMgr.SnagItADMgr by name, one pair of arguments (method name, argument) a call,
    /// all in this one process, and prints what each returns.
    /// </summary>
    class Program
    {
        /////////////////////////////////////////////////////////////////////////////
        static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                MethodInfo method = typeof(SnagItADMgr.SnagItADMgr).GetMethod(args[i]);
                int ret = (int)method.Invoke(null, new object[] { args[i + 1] });
                Console.WriteLine(args[i] + "(\"" + args[i + 1] + "\") = " + ret);
            }
        }
    }
}
