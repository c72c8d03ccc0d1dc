// Stand-in for the instrument control system that calls RFMassHunterS: a console program, not the
// real system. It serves RapidFireIF for the component's call-backs and prints each one, and it
// sends the component the IMassSpec calls that it reads from standard input, one a line.
// Usage: ControlSystem RAPIDFIRE_PORT COMPONENT_PORT COMPONENT_NAME
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Biocius.BTIF;

namespace ControlSystem
{
    /// <summary>
    /// The control system's side of the call-backs; it answers to the name "RapidFire".
    /// </summary>
    public class RapidFire : MarshalByRefObject, RapidFireIF
    {
        public bool initialize(string name)
        {
            return name == "RapidFire";
        }

        public void log_msg(string str, int msg_level)
        {
            Console.WriteLine("log_msg [" + msg_level + "] " + str);
        }

        public void stop_batch_run(int code, string msg)
        {
            Console.WriteLine("stop_batch_run " + code + " " + msg);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: ControlSystem RAPIDFIRE_PORT COMPONENT_PORT COMPONENT_NAME");
                return 2;
            }
            ChannelServices.RegisterChannel(new TcpChannel(int.Parse(args[0])), false);
            RemotingServices.Marshal(new RapidFire(), typeof(RapidFireIF).Name, typeof(RapidFireIF));
            IMassSpec component = (IMassSpec)Activator.GetObject(typeof(IMassSpec), "tcp://localhost:" + args[1] + "/" + args[2]);
            Console.WriteLine("ready");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                    Call(component, words);
            }
            return 0;
        }

        /// <summary>
        /// Makes one call, words[0] with the arguments that follow, and prints the return value and
        /// each out value.
        /// </summary>
        static void Call(IMassSpec component, string[] words)
        {
            MethodInfo method = typeof(IMassSpec).GetMethod(words[0]);
            if (method == null)
            {
                Console.WriteLine("error: no method " + words[0]);
                return;
            }
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Count(p => !p.IsOut) != words.Length - 1)
            {
                Console.WriteLine("error: " + method.Name + " takes " + string.Join(", ", parameters.Where(p => !p.IsOut).Select(p => p.Name)));
                return;
            }
            try
            {
                object[] values = new object[parameters.Length];
                int next = 1;
                foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
                    values[p.Position] = Convert.ChangeType(words[next++], p.ParameterType, CultureInfo.InvariantCulture);
                object result = method.Invoke(component, values);
                Console.WriteLine(method.Name + " = " + result + string.Concat(parameters.Where(p => p.IsOut)
                    .Select(p => ", " + p.Name + " = " + values[p.Position])));
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + (e.InnerException ?? e).Message);
            }
        }
    }
}
