/*
 * Entry point: passes the arguments to CommandLineHandler, then returns the exit code it leaves in
 * Variable.ReturnCode.
 */
using VDAAssistant.Backend.CommandLine;
using VDAAssistant.Backend.Global;

namespace ObrotroHealthAssistant
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            CommandLineHandler handler = new CommandLineHandler();
            handler.Process(args);
            return Variable.ReturnCode;
        }
    }
}
