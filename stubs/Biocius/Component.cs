// Stand-in for the component framework that RFMassHunterS is built on: a small working replacement
// holding only the members the component calls. It reads the config file, writes the log file,
// serves the component through its interface server and runs the task loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Biocius.BTIF;

namespace Biocius.Component
{
    /// <summary>
    /// A config file of KEY = VALUE lines; blank lines and lines starting with # are skipped.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith("#"))
                    _values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public bool GetConfigVal(string key, ref string val)
        {
            string text;
            if (!_values.TryGetValue(key, out text))
                return false;
            val = text;
            return true;
        }

        public bool GetConfigVal(string key, ref double val)
        {
            string text;
            double number;
            if (!_values.TryGetValue(key, out text) ||
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return false;
            val = number;
            return true;
        }

        public void GetConfigValDefault(string key, ref double val, double defaultVal)
        {
            if (!GetConfigVal(key, ref val))
                val = defaultVal;
        }
    }

    /// <summary>
    /// Base of a component process. It is served over .NET Remoting, so it lives as long as the
    /// process.
    /// </summary>
    public abstract class Component : MarshalByRefObject
    {
        /// <summary>
        /// The component's own log levels, on the scale of IComponent_ENUMS.LOG_LEVEL.
        /// </summary>
        public enum COMP_LOGLEVEL { INFO = (int)IComponent_ENUMS.LOG_LEVEL.LOG_DEBUG }

        protected string _name = "";
        protected IComponent_ENUMS.COMPONENT_STATE _state;
        /// <summary>Messages at or below this level are forwarded by the component.</summary>
        protected COMP_LOGLEVEL _log_level = COMP_LOGLEVEL.INFO;
        protected ConfigFile _cfg_file;
        StreamWriter _log;

        public Component()
        {
        }

        public Component(string name, string logname, string cfgname)
        {
            _name = name;
            _log = new StreamWriter(logname, true) { AutoFlush = true };
        }

        /// <summary>
        /// Starts component T from the command line NAME LOGFILE CFGFILE and keeps the process alive.
        /// </summary>
        public static void main<T>(List<string> args) where T : Component
        {
            if (args.Count != 3)
                throw new ArgumentException("usage: NAME LOGFILE CFGFILE");
            Activator.CreateInstance(typeof(T), args[0], args[1], args[2]);
            Thread.Sleep(Timeout.Infinite);
        }

        protected virtual bool initialize()
        {
            return true;
        }

        protected virtual void task_loop()
        {
        }

        public virtual int load_config(string path, out int success)
        {
            _cfg_file = new ConfigFile(path);
            success = 0;
            return 0;
        }

        public int log_msg(string str)
        {
            return log_msg(str, (int)COMP_LOGLEVEL.INFO);
        }

        public virtual int log_msg(string str, int msg_level)
        {
            if (_log != null)
            {
                lock (_log)
                {
                    _log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + msg_level + "] " + str);
                }
            }
            return 0;
        }

        protected void init_iserver(MassSpecIFS server)
        {
            server.Serve();
        }

        /// <summary>
        /// Calls task_loop about ten times a second on a background thread.
        /// </summary>
        protected void run()
        {
            Thread loop = new Thread(() =>
            {
                while (true)
                {
                    task_loop();
                    Thread.Sleep(100);
                }
            });
            loop.IsBackground = true;
            loop.Start();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
