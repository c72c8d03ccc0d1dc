/*
 * Runs queued instrument operations on a worker thread. Start launches ThreadMain, which takes one
 * OPERATIONS value from SharedData and dispatches it to a handler. The handlers connect to the
 * RapidFire remote server, load one sample into a fresh MassHunter worklist, run, stop or
 * equilibrate it, or put the instrument into standby. Instrument run-state notifications are
 * turned into SharedData.AcquisitionStatus. Worklist completion results are reported back through
 * the RapidFire interface and the SharedData error fields. Log output is forwarded only while
 * ConnectedRemServer is true.
 */
using System;
using System.Linq;

using System.Threading;
using Biocius.RemoteInterfaceFactory;
using Biocius.BTIF;

using System.IO;
using System.Diagnostics;

using HpChemIfc;
using AGTPICWORKLISTLib;
using AgtVoyEngLauncherLib;
using INSTIFACETYPELIBLib;
using AgtVoyWklsEngLib;
using AgtVoyAcgEngLib;

using LOG_LEVEL = Biocius.BTIF.IComponent_ENUMS.LOG_LEVEL;
using OPERATIONS = RFMassHunterS.RFMassHunterS.OPERATIONS;

namespace RFMassHunterS
{
    partial class MassHunterTaskThread
    {
        /// <summary>
        /// Shared with the code that queues operations; it supplies connection settings and the
        /// current sample, and it receives status, error codes and error flags.
        /// </summary>
        SharedData _sharedData = null;
        /// <summary>
        /// Logging endpoint, created and initialized in the constructor, so log can use it as soon
        /// as the remote connection flag is set.
        /// </summary>
        MassSpecIF _server = null;

        // create a copy of config information for Agilent methods
        string massSpecID = null;
        /// <summary>
        /// Passed to set_Sample as the sample index; nothing here changes it from 0.
        /// </summary>
        int nSampleID = 0;

        // thread that the task runs in
        Thread _thread;

        // interfaces for Agilent processes
        AgtVoyEngLauncher _picLauncher = null;
        AgtVoyAcqEng _acqEng = null;
        /// <summary>
        /// Worklist engine, used for run, stop and status calls and polled while a STARTING
        /// notification is handled.
        /// </summary>
        AgtVoyWklsEng _wklsEng = null;

        // interface to worklist data structures
        AgtPicWklDataManager _wdm = null;
        // interface to instrument status aand events
        IChemNotifySink_Event _chemNotifySinkMS = null;
        // sample information block for worklist
        SWkl_SampleInfo sampleInfo;
        // remoting client
        RemoteInterfaceFactory _rfClient = null;
        /// <summary>
        /// Incremented once per AddSampleToWorkListOp call and not read elsewhere here.
        /// </summary>
        int count = 1;
        /// <summary>
        /// When TraceMassHunterError is set, the trace is started for each added sample and ended
        /// on worklist completion or on disconnect.
        /// </summary>
        MassHunterTrace _mhTrace = new MassHunterTrace();

        /// <summary>
        /// Stores the shared data and sets up the logging interface; no thread runs until Start is
        /// called.
        /// </summary>
        public MassHunterTaskThread(SharedData shared)
        {
            _sharedData = shared;
            _server = new MassSpecIF();
            _server.initialize("RFMassHunterS");
        }

        /// <summary>
        /// ConnectToRapidFire creates this factory on demand and resets it to null on failure, so
        /// the next attempt builds a new one; DisconnectOp also clears it.
        /// </summary>
        public RemoteInterfaceFactory RFClient
        {
            get { return _rfClient; }
            set { _rfClient = value; }
        }

        /// <summary>
        /// Each call creates a new thread, and ThreadMain handles at most one queued operation, so
        /// a caller needs one Start for each operation queued.
        /// </summary>
        public void Start()
        {
            _thread = new Thread(ThreadMain);
            _thread.Start();
        }

        /// <summary>
        /// Returns false before Start has been called and after the operation thread has finished.
        /// </summary>
        public bool IsActive()
        {
            bool ret = false;
            if (_thread != null)
            {
                ret = _thread.IsAlive;
            }
            return ret;
        }

        private void ThreadMain()
        {
            // Returns without touching the queue when nothing is pending; PopOperation would
            // otherwise return NOOP, which would reach the default branch and log a warning.
            if (_sharedData.OperationQueueEmpty())
                return;

            // Any exception from a handler is logged here and ends only this thread, so later
            // Start calls still run their operations.
            try
            {
                OPERATIONS oper = _sharedData.PopOperation();
                log("Run " + oper.ToString(), LOG_LEVEL.LOG_DEBUG);
                switch (oper)
                {
                    case OPERATIONS.ConnectRemServer:
                        ConnectRemServerOp(); break;
                    case OPERATIONS.ConnectMassSpec:
                        ConnectMassSpecOp(); break;
                    case OPERATIONS.AddSampleToWorkList:
                        AddSampleToWorkListOp(); break;
                    case OPERATIONS.RunWorkList:
                        RunWorkListOp(); break;
                    case OPERATIONS.StopWorkList:
                        StopWorkListOp(); break;
                    case OPERATIONS.Equilibrate:
                        EquilibrateOp(); break;
                    case OPERATIONS.Standby:
                        StandbyOp(); break;
                    case OPERATIONS.Disconnect:
                        DisconnectOp(); break;
                    default:
                        log("Operation " + oper + " was not handled", LOG_LEVEL.LOG_WARNING); break;
                }
            }
            catch (Exception e)
            {
                log("thread_main : Error ocurred : " + e.Message, LOG_LEVEL.LOG_WARNING);
            }
        }
        /// <summary>
        /// Reads the address and port at run time, so both must be set before ConnectRemServer is
        /// queued.
        /// </summary>
        private void ConnectRemServerOp()
        {
            string ipaddr = _sharedData.IPAddr;
            int port = _sharedData.Port;

            if (ConnectToRapidFire(ipaddr, port))
                log("ConnectRemServerOp success", LOG_LEVEL.LOG_DEBUG);
            else
                log("ConnectRemServerOp Failed", LOG_LEVEL.LOG_WARNING);
        }

        private void ConnectMassSpecOp()
        {
            if (ConnectToMassHunter())
                log("ConnectMassSpecOp success", LOG_LEVEL.LOG_DEBUG);
            else
                log("ConnectMassSpecOp Failed", LOG_LEVEL.LOG_WARNING);
        }

        /// <summary>
        /// Returns true only when every engine state reported by the launcher is the string
        /// ENG_STARTED. It stops at the first other state, so later engines are not logged. An
        /// empty values array also gives true.
        /// </summary>
        private bool CheckEngines()
        {
            bool result = true;

            Array names = null;
            Array values = null;
            _picLauncher.GetEngineStates(ref names, ref values);
            // Uses the array's own bounds because an Array returned through COM need not be
            // zero-based.
            for (int i = values.GetLowerBound(0); i <= values.GetUpperBound(0); i++)
            {
                string state = values.GetValue(i).ToString();
                if (state != "ENG_STARTED")
                {
                    result = false; break;
                }
                log("engine state " + i + " = " + values.GetValue(i).ToString(), LOG_LEVEL.LOG_HIGH);
            }
            return result;
        }

        // connect to Rapid Fire server running on Instrument Control Computer
        private bool ConnectToRapidFire(string ipaddr, int port)
        {
            bool success = false;

            log("Connect : try to create RemoteObject Factory RapidFireClient at " +
                   ipaddr + ":" + port, LOG_LEVEL.LOG_WARNING);
     
            // remoting client
            if (RFClient == null)
                RFClient = new RemoteInterfaceFactory(ipaddr, port.ToString());
            // An existing factory is reused; only the failure path below clears it.
            try
            {
                if (RFClient == null)
                    throw new Exception("Failed to create RapidFireClient remote object factory");
                // Any null result or false return from initialize becomes an exception, so the
                // single catch below resets all connection state in one place.
                _sharedData.RapidFire = RFClient.CreateRemoteInterface<RapidFireIF>(typeof(RapidFireIF));
                if (_sharedData.RapidFire == null)
                    throw new Exception("Failed to create interface to RapidFire control system");
                if (!_sharedData.RapidFire.initialize("RapidFire"))
                    throw new Exception("Failed to initialize interface to RapidFire control system");
                success = true;
                _sharedData.ConnectedRemServer = true;
                log("Connection established between RapidFire Instrument and MassHunter Computer", LOG_LEVEL.LOG_WARNING);
            }
            catch (Exception e)
            {
                // The error is logged while the connected flag may still be true. Then the
                // interface, factory and flag are cleared, so log stops forwarding and a later
                // ConnectRemServer starts from scratch.
                string errmsg = "Connect Error: " + e.Message;
                log(errmsg, LOG_LEVEL.LOG_WARNING);
                _sharedData.RapidFire = null;
                RFClient = null;
                _sharedData.ConnectedRemServer = false;
            }

            return success;
        }

        // execute notifications from Agilent MassHunter System,
        // and notify 
        private void NotifyMassSpec(ACQ_ResourceState val)
        {
            // The run counts as equilibration when the file name of the current sample's method
            // equals EquilibrateMethod. For example, a method path D:\M\Eq.m matches
            // EquilibrateMethod Eq.m. Sample must be set before notifications arrive.
            bool equilibrating = false;
            if (Path.GetFileName(_sharedData.Sample.Method) == _sharedData.EquilibrateMethod)
                equilibrating = true;

            switch (val)
            {
                // STANDBY reports EQUILIBRATING during an equilibration run and IDLE otherwise;
                // the trailing break runs after either branch.
                case ACQ_ResourceState.ACQRS_STANDBY:
                    if (equilibrating)
                        _sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATING;
                    else
                        _sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.IDLE; break;
                // PREPARING, PURGING and EQUILIBRATING change the status only for an equilibration
                // run; for a normal sample the previous status stays.
                case ACQ_ResourceState.ACQRS_PREPARING:
                    if (equilibrating)
                        _sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATING;
                    break;
                case ACQ_ResourceState.ACQRS_PURGING:
                    if (equilibrating)
                        _sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATING;
                    break;
                case ACQ_ResourceState.ACQRS_EQUILIBRATING:
                    if (equilibrating)
                        _sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATING;
                    break;
                case ACQ_ResourceState.ACQRS_STARTING:
                    // Polls every 200 ms while the worklist engine reports running, giving up
                    // after 150 polls (30000 ms). It then reports EQUILIBRATE_COMPLETE whether or
                    // not the engine stopped, and it blocks the notifying thread for that wait.
                    for (int cnt = 0; _wklsEng != null && _wklsEng.IsRunning() && cnt<30000; cnt += 200)
                    {
                        Thread.Sleep(200);
                    }
                    _sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATE_COMPLETE;
                    break;
                case ACQ_ResourceState.ACQRS_RUNNING:
                    _sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.RUNNING;
                    break;
                // Post-run, cleaning and ending states leave AcquisitionStatus unchanged.
                case ACQ_ResourceState.ACQRS_POSTRUNDELAY:
                case ACQ_ResourceState.ACQRS_POSTRUNCMD:
                case ACQ_ResourceState.ACQRS_CLEANING:
                case ACQ_ResourceState.ACQRS_ENDING:
                    break;
                default:
                    break;
            }
        }

        // dispatch call from Agilent Instrument
        // instrument status change 
        private void NotifyChangedMS(int dwCookie, string location, string format, object value)
        {
            // Only the runstate location is acted on, matched regardless of case; other locations
            // are ignored. The value is cast to ACQ_ResourceState, so a number outside the enum
            // falls to the default branch of NotifyMassSpec.
            if (string.Equals("actual.ndr[runstate]", location, StringComparison.OrdinalIgnoreCase))
            {
                int st = Convert.ToInt32(value);
                NotifyMassSpec((ACQ_ResourceState)st);
                // CurrentMethodName yields NotifyChangedMS here because it reads its caller's
                // stack frame.
                string msg = CurrentMethodName() + " loc = " + location + " value = " + value.ToString();
                log(msg, LOG_LEVEL.LOG_DEBUG);
            }
        }

        /// <summary>
        /// This handler and the three after it only log their own method name at LOG_HIGH.
        /// </summary>
        private void OnJobRunStartWithData(object lWklBatchID, object varSWklCurrentJobData)
        {
            log(CurrentMethodName(), LOG_LEVEL.LOG_HIGH);
        }

        private void OnJobRunStart(object lWklBatchID, int lJobID, EnumJobType enumJobType)
        {
            log(CurrentMethodName(), LOG_LEVEL.LOG_HIGH);
        }

        private void OnAcquisitionSampleRunStartWithData(object lWklBatchID, object varSWklSampleData)
        {
            log(CurrentMethodName(), LOG_LEVEL.LOG_HIGH);
        }

        private void OnRunStart(object lWklBatchID)
        {
            log(CurrentMethodName(), LOG_LEVEL.LOG_HIGH);
        }

        // notify when worklist complete
        // 
        private void ExecutionCompleteHandler(EnumWklRunResultState enumRunState, Object hrResultVal, string errMsg)
        {
            // Only WklRRSErrors is acted on: it records error code 3, sets MassHunterError and
            // asks RapidFire to stop the batch with the engine's message. Every other result is
            // only logged.
            try
            {
                log(CurrentMethodName(), LOG_LEVEL.LOG_DEBUG);
                log("Worklist execution result : " + enumRunState.ToString(), LOG_LEVEL.LOG_DEBUG);

                // handle errors here

                switch (enumRunState)
                {
                    case EnumWklRunResultState.WklRRSAborted:
                        break;
                    case EnumWklRunResultState.WklRRSCompleted:
                        break;
                    case EnumWklRunResultState.WklRRSErrors:
                        NewError(3, errMsg);
                        log("Error : " + errMsg, LOG_LEVEL.LOG_WARNING);
                        _sharedData.MassHunterError = true;
                        // If RapidFire is null this throws; the catch logs it and the finally
                        // still ends the trace.
                        _sharedData.RapidFire.stop_batch_run(1, errMsg);
                        break;
                    case EnumWklRunResultState.WklRRSInterrupted:
                        break;
                    case EnumWklRunResultState.WklRRSUnknown:
                        break;
                    case EnumWklRunResultState.WklRRSWarnings:
                        break;
                }
                
            }
            catch (Exception e)
            {
                log(" ERROR: " + e.Message, LOG_LEVEL.LOG_WARNING);
            }
            finally
            {
                // Ending the trace sits in finally so it happens for every result. The error flag
                // picks the message and is passed to EndTrace, and trace failures are swallowed.
                if (_sharedData.TraceMassHunterError)
                {
                    string msg = _sharedData.MassHunterError ?
                        "saving MassHunter trace with error" : "ending MassHunter trace without error";
                    log(msg, LOG_LEVEL.LOG_WARNING);
                    try
                    {
                        _mhTrace.EndTrace(_sharedData.MassHunterError);
                    }
                    catch { }
                }
            }
        }

        private void OnAcquisitionSampleRunEnd(object lWklBatchID, int lSampleID)
        {
            log(CurrentMethodName(), LOG_LEVEL.LOG_DEBUG);
        }

        private void OnAcquisitionSampleRunStart(object lWklBatchID, int lSampleID)
        {
            log(CurrentMethodName(), LOG_LEVEL.LOG_DEBUG);
        }


        /// <summary>
        /// Sample must be set before this operation is queued, because all of its fields are read
        /// here.
        /// </summary>
        private void AddSampleToWorkListOp()
        {
            string name = _sharedData.Sample.Name;
            string pos = _sharedData.Sample.Pos;
            string method = _sharedData.Sample.Method;
            string data = _sharedData.Sample.Data_path;
            string comment = _sharedData.Sample.Comment;

            log("Data path : " + data, LOG_LEVEL.LOG_DEBUG);

            try
            {
                // A directory failure aborts the operation: the batch is stopped, error -2 is
                // recorded and no worklist is built.
                if (!Directory.Exists(data))
                    Directory.CreateDirectory(data);
                // start a trace for debugging purposes 
                if (_sharedData.TraceMassHunterError)
                {
                    // Clearing the flag for each new sample means the trace outcome reflects only
                    // this sample's run.
                    _sharedData.MassHunterError = false;
                    log("starting MassHunter trace", LOG_LEVEL.LOG_WARNING);
                    // A failure to start the trace is logged but does not stop the sample from
                    // being added.
                    try
                    {
                        _mhTrace.StartTrace(data);
                    }
                    catch (Exception e)
                    {
                        log("Trace Registry Error : " + e.Message, LOG_LEVEL.LOG_WARNING);
                    }
                }
            }
            catch
            {
                string str = CurrentMethodName() + " Error : failed to create data directory";
                log(str, LOG_LEVEL.LOG_WARNING);
                _sharedData.RapidFire.stop_batch_run(1, str);
                _sharedData.AddErrorMsg(-2, str);
                return;
            }
            // The data file goes inside the data directory as the sample name plus .d; for
            // example, D:\Data with name S1 gives D:\Data\S1.d.
            data = data + "\\" + name + ".d";

            count++;
            log("AddSampleToWorkList", LOG_LEVEL.LOG_DEBUG);

            // The sample is stored only if _wdm is non-null after NewWorkList; otherwise the
            // method returns without recording an error.
            NewWorkList();
            if (_wdm != null)
            {
                sampleInfo.m_bstrAcqMethod = method;
                sampleInfo.m_bstrDataFileName = data;
                sampleInfo.m_bstrSamplePosition = pos;
                sampleInfo.m_bstrSampleName = name;
                sampleInfo.m_bstrDescription = comment;
                // Equilibration time is fixed at 0 for every sample.
                sampleInfo.m_dEquilibrationTime = 0;

                // set up one sample in the list and run it
                _wdm.set_Sample(0, nSampleID, ref sampleInfo);
            }

        }
        
        /// <summary>
        /// Blocks for 30 seconds and then reports EQUILIBRATE_COMPLETE without contacting the
        /// instrument.
        /// </summary>
        private void EquilibrateSim()
        {
            Thread.Sleep(30000);
            _sharedData.AcquisitionStatus = IMassSpec_ENUMS.ACQSTATUS.EQUILIBRATE_COMPLETE;
        }

        /// <summary>
        /// Equilibration uses the same path as RunWorkList; NotifyMassSpec tells the two apart by
        /// comparing the sample's method file name with EquilibrateMethod.
        /// </summary>
        private void EquilibrateOp()
        {
            log("Equilibrate Operation started ...", LOG_LEVEL.LOG_WARNING);
            RunWorkListOp();
        }

        /// <summary>
        /// Waits up to 30 seconds (150 polls of 200 ms) for a running worklist to finish, then runs
        /// _wdm. A busy engine, a missing engine or an exception each stop the RapidFire batch with
        /// a message; only the exception path also sets MassHunterError.
        /// </summary>
        private void RunWorkListOp()
        {
            try
            {
                if (_wklsEng != null)
                {
                    // wait for other tasks to finish
                    for (int cnt = 0; _wklsEng.IsRunning() && cnt<30000; cnt += 200)
                    {
                        Thread.Sleep(200);
                    }
                    if (!_wklsEng.IsRunning())
                    {
                        // run the worklist
                        _wklsEng.RunWorklist(_wdm);
                        log("run worklist Operation started...", LOG_LEVEL.LOG_WARNING);
                    }
                    else
                    {
                        string errmsg = "Can't start worklist, system busy";
                        _sharedData.RapidFire.stop_batch_run(1, errmsg);
                        log(errmsg, LOG_LEVEL.LOG_WARNING);
                    }
                }
                else
                {
                    string errmsg = "_wklsEng is null, can't run worklist";
                    log(errmsg, LOG_LEVEL.LOG_WARNING);
                    _sharedData.RapidFire.stop_batch_run(1, errmsg);
                }
            }
            catch (Exception e)
            {
                string errmsg = "failed to run worklist " + e.Message;
                log(errmsg, LOG_LEVEL.LOG_WARNING);
                _sharedData.MassHunterError = true;
                _sharedData.RapidFire.stop_batch_run(1, errmsg);
            }
        }

        /// <summary>
        /// Aborts only when a worklist is running and otherwise just logs. An exception sets
        /// MassHunterError and stops the RapidFire batch.
        /// </summary>
        private void StopWorkListOp()
        {
            try
            {
                if (_wklsEng != null && _wklsEng.IsRunning() )
                {
                    log(CurrentMethodName() + " stopping worklist", LOG_LEVEL.LOG_WARNING);
                    _wklsEng.AbortExecution();
                }
                else
                {
                    log(CurrentMethodName() + " worklist not running ", LOG_LEVEL.LOG_WARNING);
                }
            }
            catch (Exception e)
            {
                string errmsg = "failed to stop worklist " + e.Message;
                log(errmsg, LOG_LEVEL.LOG_WARNING);
                _sharedData.MassHunterError = true;
                _sharedData.RapidFire.stop_batch_run(1, errmsg);
            }
        }

        /// <summary>
        /// Sends the standby control XML straight to the acquisition engine for massSpecID;
        /// exceptions reach ThreadMain's catch and are logged there.
        /// </summary>
        private void StandbyOp()
        {
            string cmd = "<ControlXML><Standby/></ControlXML>";
            _acqEng.DoDirectCommand(massSpecID, cmd);
        }

        /// <summary>
        /// Marks the mass spec disconnected and drops the remoting factory. ConnectedRemServer and
        /// the RapidFire interface are left as they are, so logging still works.
        /// </summary>
        private void DisconnectOp()
        {
            log("executing disconnect", LOG_LEVEL.LOG_WARNING);
            _sharedData.ConnectedMS = false;
            _rfClient = null;

            if (_sharedData.TraceMassHunterError)
            {
                try
                {
                    _mhTrace.EndTrace(_sharedData.MassHunterError);
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs on the caller's thread. The first query is only logged; the value returned is
        /// whether the engine runs any worklist. On an exception, the last value assigned before it
        /// is returned, which is false if the first call failed.
        /// </summary>
        public bool GetWorkListStatus()
        {
            bool running = false;

            log("GetWorkListStatus", LOG_LEVEL.LOG_WARNING);
            try
            {
                running = _wklsEng.IsThisWorklistRunning(_wdm);
                log(" Is worklist running " + running, LOG_LEVEL.LOG_DEBUG);
                running = _wklsEng.IsRunning();
                log(" wcm.IsRunning() = " + running, LOG_LEVEL.LOG_DEBUG);
            }
            catch (Exception e)
            {
                log("GetWorkListStatus caught exception: " + e.Message, LOG_LEVEL.LOG_WARNING);
            }
            return running;
        }

        // log a messge to Remote Interface with a severity level
        private void log(string msg, LOG_LEVEL msg_level)
        {
            // Messages are dropped until ConnectedRemServer is true, so logs written before a
            // successful connect are lost.
            if (_server != null && _sharedData.ConnectedRemServer)
            {
                _server.log_msg("Task: " + msg, (int)msg_level);
            }
        }

        private string CurrentMethodName()
        {
            // Frame 0 is this method, so frame 1 is the method that called CurrentMethodName.
            var st = new StackTrace();
            var sf = st.GetFrame(1);

            return sf.GetMethod().Name;
        }

        /// <summary>
        /// Sets the code as the last error and stores its message, replacing any earlier message
        /// with the same code.
        /// </summary>
        private void NewError(int errcode, string errmsg)
        {
            _sharedData.LastError = errcode;
            _sharedData.AddErrorMsg(errcode, errmsg);
        }

        /// <summary>
        /// Returns the integer after the first occurrence of sequence in the trimmed text, or -1 if
        /// the key is absent. Everything after the key must parse: run sequence 12 gives 12,
        /// because Int32.Parse allows surrounding spaces, while sequence12x throws.
        /// </summary>
        private int GetSequence(string text)
        {
            int sequence = -1;
            string key = "sequence";

            // remove leading and trailing spaces
            text = text.Trim();

            int index = text.IndexOf(key);
            if (index == -1)
            {
                return sequence;
            }

            int offset = index + key.Length;
            string num = text.Substring(offset, text.Length - offset);
            try
            {
                sequence = Int32.Parse(num);
            }
            catch
            {
                // Any parse failure, including an empty remainder, is replaced by this generic
                // exception.
                throw new Exception("setting sequence number failed");
            }

            return sequence;
        }

    }
}
