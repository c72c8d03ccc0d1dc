/*
 * Holds the state shared between the code that queues operations and MassHunterTaskThread. It
 * covers a FIFO queue of operations, error messages keyed by code, connection settings, the
 * current worklist sample, acquisition status, and the error and connection flags. Nearly every
 * member locks on this object, so each single get or set is atomic. A sequence such as checking
 * the queue and then popping is not atomic. Callers add operations with AddOperation, and task
 * threads take them one at a time with PopOperation.
 */
using System.Collections.Generic;

using Biocius.BTIF;

using OPERATIONS = RFMassHunterS.RFMassHunterS.OPERATIONS;

namespace RFMassHunterS
{
    public class SharedData
    {
        // container for all the information needed to run
        // an acquisition setup and run
        public class WorkListSample
        {
           public string Name;        // Sample name
           public string Pos;         // Sample position
           public string Method;      // Directory path to the method file
           public string Data_path;   // path to put acquisition data
           public string Comment;     // Sample description
        };
        /// <summary>
        /// Null until a sample is assigned; the getter returns the stored reference, so callers
        /// share one object rather than a copy.
        /// </summary>
        WorkListSample _wls = null;

        /// <summary>
        /// Holds one message per code; a later message with the same code replaces the earlier one.
        /// </summary>
        Dictionary<int, string> ErrorMsgs = new Dictionary<int, string>();
        Queue<OPERATIONS> _OperationQ = new Queue<OPERATIONS>();
        int _lastErr = 0;
        int _port = 0;
        string _ipaddr = "";
        string _data_dir = "";
        string _method_dir = "";
        string _equilib_method = "";
        string _instrument_name = "";
        double _equilib_timeout = 0;
        double _startacq_timeout = 0;
        bool _trace_masshunter_error = false;
        bool _masshunter_error = false;
        /// <summary>
        /// Starts as RUNNING, so reads made before the first instrument notification report
        /// RUNNING.
        /// </summary>
        IMassSpec_ENUMS.ACQSTATUS _status = IMassSpec_ENUMS.ACQSTATUS.RUNNING;
        RapidFireIF _rfIF = null;    // interface to the Remote Server running on the Instrument
        bool _connected_rem_server = false;
        bool _connected_mass_spec = false;

        public SharedData()
        {
        }

        /// <summary>
        /// Operations are taken in the order they were added.
        /// </summary>
        public void AddOperation(OPERATIONS cmd)
        {
            lock(this)
            {
                _OperationQ.Enqueue(cmd);
            }
        }
        /// <summary>
        /// Returns NOOP when the queue is empty, because the InvalidOperationException from Dequeue
        /// is caught and discarded.
        /// </summary>
        public OPERATIONS PopOperation()
        {
            OPERATIONS op = OPERATIONS.NOOP;
            lock(this)
            {
                try
                {
                    op = _OperationQ.Dequeue();
                }
                catch 
                {
                    // ignore exception, queue is empty
                }
            }
            return op;
        }
        /// <summary>
        /// The answer can be out of date once the lock is released; a pop after another thread
        /// emptied the queue gets NOOP.
        /// </summary>
        public bool OperationQueueEmpty()
        {
            bool ret = false;
            lock(this)
            {
                ret = (_OperationQ.Count == 0);
            }
            return ret;
        }

        /// <summary>
        /// Drops all pending operations; an operation already popped keeps running.
        /// </summary>
        public void ClearOperations()
        {
            lock (this)
            {
                _OperationQ.Clear();
            }
        }

        public void AddErrorMsg(int code, string msg)
        {
            lock (this)
            {
                ErrorMsgs[code] = msg;
            }
        }
        /// <summary>
        /// An unknown code gives a text that includes it, for example 7 gives unknown error code :
        /// 7.
        /// </summary>
        public string GetErrorMsg(int errcode)
        {
            string ret = "";
            lock (this)
            {
                if (ErrorMsgs.ContainsKey(errcode))
                {
                    ret = ErrorMsgs[errcode];
                }
                else
                {
                    ret = "unknown error code : " + errcode;
                }
            }
            return ret;
        }

        public WorkListSample Sample
        {
            get
            {
                WorkListSample ret = null;
                lock (this)
                {
                    ret = _wls;
                }
                return ret;
            }

            set
            {
                lock (this)
                {
                    _wls = value;
                }
            }
        }

        /// <summary>
        /// Written by the task thread from instrument notifications and from completion handling;
        /// every access is locked.
        /// </summary>
        public IMassSpec_ENUMS.ACQSTATUS AcquisitionStatus
        {
            get
            {
                IMassSpec_ENUMS.ACQSTATUS ret;
                lock (this)
                    {
                        ret = _status;
                    }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _status = value;
                }
            }
        }

        /// <summary>
        /// Holds only the most recent code set through NewError; the matching message remains
        /// available from GetErrorMsg.
        /// </summary>
        public int LastError
        {
            get
            {
                int ret = 0;
                lock (this)
                {
                    ret = _lastErr;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _lastErr = value;
                }
            }
        }

        /// <summary>
        /// Port and IPAddr are read each time ConnectRemServerOp runs, so changing them before
        /// another connect targets the new server.
        /// </summary>
        public int Port
        {
            get
            {
                int ret = 0;
                lock (this)
                {
                    ret = _port;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _port = value;
                }
            }
        }

        public string IPAddr
        {
            get
            {
                string ret = "";
                lock (this)
                {
                    ret = _ipaddr;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _ipaddr = value;
                }
            }
        }
        public string DataDirectory
        {
            get
            {
                string ret = "";
                lock (this)
                {
                    ret = _data_dir;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _data_dir = value;
                }
            }
        }
        public string MethodDirectory
        {
            get
            {
                string ret = "";
                lock (this)
                {
                    ret = _method_dir;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _method_dir = value;
                }
            }
        }
        /// <summary>
        /// Compared with the file name part of Sample.Method, so it matches only when it holds a
        /// bare file name, not a full path.
        /// </summary>
        public string EquilibrateMethod
        {
            get
            {
                string ret = "";
                lock (this)
                {
                    ret = _equilib_method;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _equilib_method = value;
                }
            }
        }

        public string InstrumentName
        {
            get
            {
                string ret = "";
                lock (this)
                {
                    ret = _instrument_name;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _instrument_name = value;
                }
            }
        }

        /// <summary>
        /// Stored and returned as given; no unit or range is applied here, and the same holds for
        /// StartAcqTimeout.
        /// </summary>
        public  double EquilibrateTimeout
        {
            get
            {
                double val = 0;
                lock (this)
                {
                    val = _equilib_timeout;
                }
                return val;
            }
            set
            {
                lock (this)
                {
                    _equilib_timeout = value;
                }
            }
        }

        public double StartAcqTimeout
        {
            get
            {
                double val = 0;
                lock (this)
                {
                    val = _startacq_timeout;
                }
                return val;
            }
            set
            {
                lock (this)
                {
                    _startacq_timeout = value;
                }
            }
        }

        /// <summary>
        /// When true, each added sample starts a trace, and worklist completion or disconnect ends
        /// it.
        /// </summary>
        public bool TraceMassHunterError
        {
            get
            {
                bool trace = false;
                lock (this)
                {
                    trace = _trace_masshunter_error;
                }
                return trace;
            }

            set
            {
                lock (this)
                {
                    _trace_masshunter_error = value;
                }
            }
        }

        /// <summary>
        /// Set on worklist errors and on failed run or stop attempts, and cleared when a traced
        /// sample is added; EndTrace uses it to decide how the trace ends.
        /// </summary>
        public bool MassHunterError
        {
            get
            {
                bool error = false;
                lock (this)
                {
                    error = _masshunter_error;
                }
                return error;
            }

            set
            {
                lock (this)
                {
                    _masshunter_error = value;
                }
            }
        }

        /// <summary>
        /// Unlike the other properties, this one takes no lock. It is set by a successful connect,
        /// cleared by a failed one, and used by the handlers to call stop_batch_run.
        /// </summary>
        public RapidFireIF RapidFire
        {
            get{return _rfIF;}
            set{_rfIF = value;}
        }

        /// <summary>
        /// Gates all log forwarding in MassHunterTaskThread; failed connects clear it.
        /// </summary>
        public bool ConnectedRemServer
        {
            get
            {
                bool ret = false;
                lock (this)
                {
                    ret = _connected_rem_server;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _connected_rem_server = value;
                }
            }
        }

        /// <summary>
        /// Cleared by DisconnectOp.
        /// </summary>
        public bool ConnectedMS
        {
            get
            {
                bool ret = false;
                lock (this)
                {
                    ret = _connected_mass_spec;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    _connected_mass_spec = value;
                }
            }
        }    }
}
