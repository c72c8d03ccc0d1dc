// Stand-in for the component framework's interfaces and remoting (BTIF, RemoteInterfaceFactory):
// a small working replacement over .NET Remoting (TCP) on this machine. The port of the interface
// server is the setting BTIF_PORT (default 9600).
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Biocius.BTIF
{
    public static class IComponent_ENUMS
    {
        public enum COMPONENT_STATE { STANDBY }

        /// <summary>Lower is more important.</summary>
        public enum LOG_LEVEL { LOG_WARNING = 1, LOG_DEBUG = 2, LOG_HIGH = 3 }
    }

    public static class IMassSpec_ENUMS
    {
        public enum ACQSTATUS { NONE, IDLE, RUNNING, EQUILIBRATING, EQUILIBRATE_COMPLETE }
    }

    /// <summary>
    /// The calls that the control system makes on a mass spec component.
    /// </summary>
    public interface IMassSpec
    {
        int connect_rem_server(string ipaddr, int port);
        int connect_mass_spec(string ipaddr, int port);
        int disconnect();
        int is_connected_rem_server(out int success);
        int is_connected_mass_spec(out int success);
        int equilibrate();
        int max_equilibrate_time(out int sec);
        int start_acq(out double delay);
        int stop_acq();
        int get_instrument_name(out string name);
        int get_acq_status(out int status);
        int standby();
        int set_sample(string batch_id, string seq_name, string method);
        int RunWorkList();
        int StopWorkList();
        int GetWorkListStatus(out int val);
        int MassHunterBusy(out int val);
        int GetLastError(out int ecode);
        int GetErrorMsg(int ecode, out string msg);
        int log_msg(string str, int msg_level);
    }

    /// <summary>
    /// The control system's interface that a component calls back.
    /// </summary>
    public interface RapidFireIF
    {
        bool initialize(string name);
        void log_msg(string str, int msg_level);
        void stop_batch_run(int code, string msg);
    }

    /// <summary>
    /// The interface server: serves a component's IMassSpec calls under its name.
    /// </summary>
    public class MassSpecIFS
    {
        readonly string _name;
        readonly IMassSpec _component;

        public MassSpecIFS(string name, IMassSpec component)
        {
            _name = name;
            _component = component;
        }

        internal void Serve()
        {
            Remote.RegisterChannel();
            RemotingServices.Marshal((MarshalByRefObject)_component, _name, typeof(IMassSpec));
        }
    }

    /// <summary>
    /// A client of the component served under a name on this machine.
    /// </summary>
    public class MassSpecIF
    {
        IMassSpec _component;

        public bool initialize(string name)
        {
            _component = (IMassSpec)Activator.GetObject(typeof(IMassSpec), "tcp://localhost:" + Remote.Port + "/" + name);
            return true;
        }

        public int log_msg(string str, int msg_level)
        {
            return _component.log_msg(str, msg_level);
        }
    }

    static class Remote
    {
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("BTIF_PORT") ?? "9600");
        static bool _registered;

        /// <summary>
        /// One TCP channel a process, on the BTIF_PORT setting; it serves and calls.
        /// </summary>
        public static void RegisterChannel()
        {
            lock (typeof(Remote))
            {
                if (!_registered)
                    ChannelServices.RegisterChannel(new TcpChannel(Port), false);
                _registered = true;
            }
        }
    }
}

namespace Biocius.RemoteInterfaceFactory
{
    /// <summary>
    /// Makes clients of the interfaces served at an address and port; each is served under its
    /// type's name.
    /// </summary>
    public class RemoteInterfaceFactory
    {
        readonly string _url;

        public RemoteInterfaceFactory(string ipaddr, string port)
        {
            _url = "tcp://" + ipaddr + ":" + port + "/";
        }

        public T CreateRemoteInterface<T>(Type type) where T : class
        {
            return (T)Activator.GetObject(type, _url + type.Name);
        }
    }
}
