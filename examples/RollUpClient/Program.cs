// One short example of ManagerClient, the control channel of an administrator's tool on the
// server machine: "enable true|false" or "monitor <id> on|off" against the running plug-in.
using System;
using TfsRollUp.Client;

namespace TfsRollUp.Examples
{
    internal static class RollUpClient
    {
        private static int Main(string[] args)
        {
            var client = new ManagerClient();
            try
            {
                if (args.Length == 2 && args[0] == "enable")
                {
                    client.EnableRollUpProcessing(bool.Parse(args[1]));
                }
                else if (args.Length == 3 && args[0] == "monitor" && (args[2] == "on" || args[2] == "off"))
                {
                    Console.WriteLine(client.MonitorWorkItem(int.Parse(args[1]), args[2] == "on"));
                }
                else
                {
                    Console.Error.WriteLine("usage: enable true|false | monitor <id> on|off");
                    return 2;
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("error: {0}", exception.Message);
                return 1;
            }
            return 0;
        }
    }
}
