// Stand-in for msiexec, the host that calls the custom actions: runs the [CustomAction] method of
// ReportingCA named by the first argument with a Session holding the NAME=value properties that
// follow, then prints the messages, the properties the action set, and its result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace MsiHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            MethodInfo action = args.Length == 0 ? null : typeof(ReportingCA.ReportingCA).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == args[0] && m.IsDefined(typeof(CustomActionAttribute), false));
            if (action == null)
            {
                Console.Error.WriteLine("usage: MsiHost ActionName [NAME=value ...]");
                return 2;
            }
            Dictionary<string, string> properties = new Dictionary<string, string>();
            foreach (string arg in args.Skip(1))
            {
                int eq = arg.IndexOf('=');
                properties[eq < 0 ? arg : arg.Substring(0, eq)] = eq < 0 ? "" : arg.Substring(eq + 1);
            }
            Session session = new Session(properties);
            ActionResult result;
            try
            {
                result = (ActionResult)action.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException e)
            {
                // Like msiexec, an exception that leaves the action fails it.
                Console.WriteLine("exception: " + e.InnerException);
                result = ActionResult.Failure;
            }
            foreach (KeyValuePair<InstallMessage, string> message in session.Messages)
                Console.WriteLine("message {0}: {1}", message.Key, message.Value);
            foreach (KeyValuePair<string, string> property in session.SetProperties)
                Console.WriteLine("property {0}={1}", property.Key, property.Value);
            Console.WriteLine("result: " + result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
