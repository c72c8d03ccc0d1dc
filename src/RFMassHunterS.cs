/*
 * Runs as a component process that answers mass spec interface calls, turning most of them into
 * operations queued in a SharedData object that a MassHunterTaskThread worker also holds. The
 * three-argument constructor loads config, starts the interface server, creates the worker,
 * initializes, sets STANDBY and calls run. task_loop starts the worker when it is idle and
 * operations are waiting. Status and error calls read the shared data or the worker directly
 * instead of queuing. Directories, the equilibrate method and both timeouts must be configured or
 * construction throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Biocius.Component;
using BTIF = Biocius.BTIF;



namespace RFMassHunterS
{
    /// <summary>
    /// Presents the MassHunter instrument as a mass spec component
    /// </summary>
    public class RFMassHunterS : Component, BTIF.IMassSpec
    {
        /// <summary>
        /// Created only in the three-argument constructor, so it is null after the parameterless
        /// one.
        /// </summary>
        private MassHunterTaskThread _mhTask;


        [STAThread]
        private static void Main(String[] args)
        {
            try
            {
                List<string> comp_args = new List<string>(args);

                // Any exception from startup, including a config or initialize failure thrown by
                // the constructor, ends the process with its message on standard error and exit code 1.
                Component.main<RFMassHunterS>(comp_args);

            }
            catch (Exception e)
            { 
                // GetBaseException gives the innermost exception, so the root cause's message is
                // printed.
                Console.Error.WriteLine(e.GetBaseException().Message);
                Environment.ExitCode = 1;
            }
        }


        /// <summary>
        /// Each interface method queues one of these; this class never queues NOOP.
        /// </summary>
        public enum OPERATIONS
        { NOOP,
          ConnectRemServer,
          ConnectMassSpec,
          AddSampleToWorkList,
          RunWorkList,
          StopWorkList,
          Standby,
          Equilibrate,
          Disconnect }


        /// <summary>
        /// The same instance is handed to the worker, so values set here and operations queued here
        /// are what it sees.
        /// </summary>
        private SharedData _sharedData = new SharedData();



        public RFMassHunterS() :
            base()

        {
        }

        public RFMassHunterS(String name, String logname, String cfgname) :
            base(name, logname, cfgname)

        {

            int success = 0;
            // Missing values make load_config throw on its own, so this check only catches a
            // failure the base loader reports in success.
            load_config(cfgname, out success);
            if (success != 0)
            {
                throw new Exception("RFMassHunterS Constructor -- Failed to load config file " + cfgname);
            }

            init_iserver(new BTIF.MassSpecIFS(_name, this));
            log_msg("RFMassHunterS constructor started iserver using interface name = " + _name);

            _mhTask = new MassHunterTaskThread(_sharedData);


            if (!initialize())
            {
                throw new Exception("Failed to initialize");
            }

            _state = BTIF.IComponent_ENUMS.COMPONENT_STATE.STANDBY;
            run();

        }


        protected override bool initialize()
        {
            // Resets acquisition status to NONE and always reports success.
            _sharedData.AcquisitionStatus = BTIF.IMassSpec_ENUMS.ACQSTATUS.NONE;

            return true;
        }


        public override int load_config(string path, out int success)
        {
            base.load_config(path, out success);

            string sval = "";
            double dval = 0;

            // Collects every absent key so one exception names them all; e.g. with
            // METHOD_DIRECTORY and STARTACQ_TIMEOUT absent it ends as " METHOD_DIRECTORY
            // STARTACQ_TIMEOUT".
            string missing = "";

            // common with other components or services
            string cfgitem = "BASE_DATA_DIR";
            if (_cfg_file.GetConfigVal(cfgitem, ref sval))
            { _sharedData.DataDirectory = sval; }
            else
            { missing += cfgitem; }

            cfgitem = "METHOD_DIRECTORY";
            if (_cfg_file.GetConfigVal(cfgitem, ref sval))
            { _sharedData.MethodDirectory = sval; }
            else
            { missing += " " + cfgitem; }

            cfgitem = "EQUILIBRATE_METHOD";
            if (_cfg_file.GetConfigVal(cfgitem, ref sval))
            { _sharedData.EquilibrateMethod = sval; }
            else
            { missing += " " + cfgitem; }

            cfgitem = "EQUILIBRATE_TIMEOUT";
            if (_cfg_file.GetConfigVal(cfgitem, ref dval))
            { _sharedData.EquilibrateTimeout = dval; }
            else
            { missing += " " + cfgitem; }

            cfgitem = "STARTACQ_TIMEOUT";
            if (_cfg_file.GetConfigVal(cfgitem, ref dval))
            { _sharedData.StartAcqTimeout = dval; }
            else
            { missing += " " + cfgitem; }

            cfgitem = "TRACE_MASSHUNTER_ERROR";
            // Optional and defaults to 0; only exactly 1 turns error tracing on, and any other
            // value leaves the flag unchanged.
            _cfg_file.GetConfigValDefault(cfgitem, ref dval, 0);

            if (dval == 1)
            { _sharedData.TraceMassHunterError = true; }
           

            if (missing != "")
            {
                throw new Exception("Missing cfg vals : " + missing);
            }

            return 0;
        }



        protected override void task_loop()
        {

            // While the worker is active nothing happens here; queued operations wait until it is
            // idle again.
            if (!_mhTask.IsActive())
            {
                if (!_sharedData.OperationQueueEmpty())
                {
                    _mhTask.Start();
                }
            }

        }

        public int connect_rem_server(string ipaddr, int port)
        {

            // These values are what connect_mass_spec later requires the caller to match.
            _sharedData.IPAddr = ipaddr;
            _sharedData.Port = port;

            // Like the other queuing methods, this returns 0 at once; the outcome shows up later
            // through is_connected_rem_server or GetLastError.
            _sharedData.AddOperation(OPERATIONS.ConnectRemServer);

            return 0;

        }



        public int connect_mass_spec(string ipaddr, int port)
        {

            // Accepted only when both the address and the port match the stored remote server.
            if (ipaddr == _sharedData.IPAddr && port == _sharedData.Port)
            {
                _sharedData.AddOperation(OPERATIONS.ConnectMassSpec);
            }
            else
            {
                // A rejected connection still returns 0, so only the log records the mismatch.
                log_msg("MassHunterS rejecting connection from: " + ipaddr + ":" + port + ", does not match current IPAddr:" + _sharedData.IPAddr + ":" + _sharedData.Port);
            }

            return 0;
        }

        public int disconnect()
        {
            _sharedData.AddOperation(OPERATIONS.Disconnect);

            return 0;
        }

        private bool IsBusy() { return _mhTask.IsActive(); }

      public int is_connected_rem_server(out int success)
        {
            // The result goes out as 1 or 0 in success; the return value is always 0.
            success = _sharedData.ConnectedRemServer ? 1 : 0;

            return 0;
        }


        public int is_connected_mass_spec(out int success)
        {
            success = _sharedData.ConnectedMS ? 1 : 0;

            return 0;
        }


        public int equilibrate()
        {
            // Queues AddSampleToWorkList for a sample named "equilibrate" with the configured
            // method, then Equilibrate.
            set_sample("equilibrate", "equilibrate", _sharedData.EquilibrateMethod);
            _sharedData.AddOperation(OPERATIONS.Equilibrate);
            return 0;
        }
        public int max_equilibrate_time(out int sec)
        {
            // Math.Round defaults to round-half-to-even, so 12.5 gives 12 and 13.5 gives 14.
            sec = (int)Math.Round(_sharedData.EquilibrateTimeout);
            return 0;
        }


        public int start_acq(out double delay)
        {
            // The configured STARTACQ_TIMEOUT is returned straight away while the run is only
            // queued.
            delay = _sharedData.StartAcqTimeout;
            _sharedData.AddOperation(OPERATIONS.RunWorkList);

            return 0;
        }

        public int stop_acq()
        {

            _sharedData.AddOperation(OPERATIONS.StopWorkList);

            return 0;

        }

        public int get_instrument_name(out string name)
        {

            name = _sharedData.InstrumentName;

            return 0;

        }


        public int get_acq_status(out int status)
        {

            status = (int)_sharedData.AcquisitionStatus;

            return 0;

        }

        public int standby()
        {
            _sharedData.AddOperation(OPERATIONS.Standby);
            return 0;
        }



        public int set_sample(string batch_id, string seq_name,
     string method)
        {
            SharedData.WorkListSample sample = new SharedData.WorkListSample();
            sample.Name = seq_name;
            // Position is always A1; with batch b1 and data directory D the data path is D/b1,
            // joined by a forward slash, while the method path uses a backslash.
            sample.Pos = "A1";
            sample.Method = _sharedData.MethodDirectory + "\\" + method;
            sample.Data_path = _sharedData.DataDirectory + "/" + batch_id;
            sample.Comment = "RapidFireSample";
            // Sample holds one value, so a later set_sample overwrites it.
            _sharedData.Sample = sample;
            _sharedData.AddOperation(OPERATIONS.AddSampleToWorkList);
            return 0;
        }



        /// <summary>
        /// Same queuing as start_acq, without returning a delay.
        /// </summary>
        public int RunWorkList()
        {
            _sharedData.AddOperation(OPERATIONS.RunWorkList);
            return 0;
        }

        public int StopWorkList()
        {
            _sharedData.AddOperation(OPERATIONS.StopWorkList);
            return 0;
        }

        public int GetWorkListStatus(out int val)
        {
            // Asks the worker directly rather than reading the shared data.
            bool b = _mhTask.GetWorkListStatus();

            val = b ? 1 : 0;

            return 0;
        }

        public int MassHunterBusy(out int val)
        {
            log_msg("MassHunter Busy called");
            val = IsBusy() ? 1 : 0;
            return 0;
        }

        public int GetLastError(out int ecode)
        {
            log_msg("GetLastError", (int)COMP_LOGLEVEL.INFO);
            // One lock over the read and the reset, so an error the worker stores in between is not lost.
            lock (_sharedData)
            {
                ecode = _sharedData.LastError;
                _sharedData.LastError = 0;
            }

            return 0;
        }
        public int GetErrorMsg(int ecode, out string msg)
        {
            log_msg("GetErrorMsg", (int)COMP_LOGLEVEL.INFO);
            // The code-to-text lookup is done by SharedData.
            msg = _sharedData.GetErrorMsg(ecode);
            return 0;
        }



        public override int log_msg(string str, int msg_level)
        {
    
            // Messages at or below the configured level are also passed, prefixed and at level 0,
            // to the RapidFire object when one is set; the base log call runs in every case.
            if (msg_level <= (int) _log_level)
            {
                if (_sharedData.RapidFire != null)
                {
                    _sharedData.RapidFire.log_msg("RFMassHunterS:" + str, 0);
                }
            }
            
            return base.log_msg(str, msg_level);
        }

    }
}
