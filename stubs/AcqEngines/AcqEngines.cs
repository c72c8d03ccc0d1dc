// Stand-in for the acquisition software's COM libraries (engine launcher, acquisition engine,
// worklist engine, worklist data manager): one simulated mass spectrometer, in process. It is not
// the real software; it does what MassHunterTaskThread calls, as a plain simulated instrument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using AGTPICWORKLISTLib;
using AgtVoyWklsEngLib;
using HpChemIfc;
using INSTIFACETYPELIBLib;

namespace HpChemIfc
{
    /// <summary>
    /// Status changes of a device: NotifyChanged(cookie, location, format, value).
    /// </summary>
    public interface IChemNotifySink_Event
    {
        event Action<int, string, string, object> NotifyChanged;
    }
}

namespace INSTIFACETYPELIBLib
{
    public enum ACQ_ResourceState
    {
        ACQRS_STANDBY, ACQRS_PREPARING, ACQRS_PURGING, ACQRS_EQUILIBRATING, ACQRS_STARTING,
        ACQRS_RUNNING, ACQRS_POSTRUNDELAY, ACQRS_POSTRUNCMD, ACQRS_CLEANING, ACQRS_ENDING
    }
}

namespace AgtVoyEngLauncherLib
{
    public class AgtVoyEngLauncher
    {
        /// <summary>The simulated engines are always started.</summary>
        public void GetEngineStates(ref Array names, ref Array values)
        {
            names = new[] { "AcqEngine", "WorklistEngine" };
            values = new[] { "ENG_STARTED", "ENG_STARTED" };
        }
    }
}

namespace AgtVoyAcgEngLib
{
    /// <summary>
    /// The acquisition engine; it is also the MS device's notification source.
    /// </summary>
    public class AgtVoyAcqEng : IChemNotifySink_Event
    {
        public event Action<int, string, string, object> NotifyChanged;

        public AgtVoyAcqEng()
        {
            AcqEngines.Instrument.RunStateChanged += state =>
                NotifyChanged?.Invoke(0, "actual.ndr[runstate]", "int", (int)state);
        }

        public string GetMSDeviceID()
        {
            return AcqEngines.Instrument.MSDeviceID;
        }

        public string GetDeviceName(string deviceID)
        {
            return AcqEngines.Instrument.Name;
        }

        public void DoDirectCommand(string deviceID, string xml)
        {
            if (deviceID != AcqEngines.Instrument.MSDeviceID)
                throw new ArgumentException("no device " + deviceID);
            AcqEngines.Instrument.Trace("direct command " + xml);
            if (xml.Contains("<Standby/>"))
                AcqEngines.Instrument.Notify(ACQ_ResourceState.ACQRS_STANDBY);
        }
    }
}

namespace AGTPICWORKLISTLib
{
    public struct SWkl_SampleInfo
    {
        public string m_bstrAcqMethod;
        public string m_bstrDataFileName;
        public string m_bstrSamplePosition;
        public string m_bstrSampleName;
        public string m_bstrDescription;
        public double m_dEquilibrationTime;
    }

    /// <summary>A worklist: its samples by index.</summary>
    public class AgtPicWklDataManager
    {
        internal readonly SortedDictionary<int, SWkl_SampleInfo> Samples = new SortedDictionary<int, SWkl_SampleInfo>();
        internal object BatchID;

        public void set_Sample(object batchID, int index, ref SWkl_SampleInfo info)
        {
            BatchID = batchID;
            Samples[index] = info;
        }
    }
}

namespace AgtVoyWklsEngLib
{
    public enum EnumWklRunResultState { WklRRSUnknown, WklRRSCompleted, WklRRSWarnings, WklRRSErrors, WklRRSAborted, WklRRSInterrupted }

    public enum EnumJobType { Acquisition }

    /// <summary>
    /// The worklist engine: runs one worklist at a time on the simulated instrument.
    /// </summary>
    public class AgtVoyWklsEng
    {
        public event Action<object, object> OnJobRunStartWithData;
        public event Action<object, int, EnumJobType> OnJobRunStart;
        public event Action<object, object> OnAcquisitionSampleRunStartWithData;
        public event Action<object> OnRunStart;
        public event Action<EnumWklRunResultState, object, string> ExecutionComplete;
        public event Action<object, int> OnAcquisitionSampleRunEnd;
        public event Action<object, int> OnAcquisitionSampleRunStart;

        public bool IsRunning()
        {
            return AcqEngines.Instrument.Worklist != null;
        }

        public bool IsThisWorklistRunning(object worklist)
        {
            return worklist != null && AcqEngines.Instrument.Worklist == worklist;
        }

        public void AbortExecution()
        {
            AcqEngines.Instrument.AbortRequested = true;
        }

        public void RunWorklist(object worklist)
        {
            AgtPicWklDataManager wdm = (AgtPicWklDataManager)worklist;
            lock (typeof(AcqEngines.Instrument))
            {
                if (AcqEngines.Instrument.Worklist != null)
                    throw new InvalidOperationException("a worklist is running");
                AcqEngines.Instrument.Worklist = wdm;
                AcqEngines.Instrument.AbortRequested = false;
            }
            new Thread(() => Run(wdm)).Start();
        }

        void Run(AgtPicWklDataManager wdm)
        {
            EnumWklRunResultState result = EnumWklRunResultState.WklRRSCompleted;
            string errMsg = "";
            object batch = wdm.BatchID;
            AcqEngines.Instrument.Trace("worklist started");
            AcqEngines.Instrument.Call(() => OnRunStart?.Invoke(batch));
            AcqEngines.Instrument.Call(() => OnJobRunStart?.Invoke(batch, 0, EnumJobType.Acquisition));
            AcqEngines.Instrument.Call(() => OnJobRunStartWithData?.Invoke(batch, wdm));
            foreach (KeyValuePair<int, SWkl_SampleInfo> entry in wdm.Samples)
            {
                SWkl_SampleInfo sample = entry.Value;
                AcqEngines.Instrument.Call(() => OnAcquisitionSampleRunStart?.Invoke(batch, entry.Key));
                AcqEngines.Instrument.Call(() => OnAcquisitionSampleRunStartWithData?.Invoke(batch, sample));
                if (!Directory.Exists(sample.m_bstrAcqMethod))
                {
                    result = EnumWklRunResultState.WklRRSErrors;
                    errMsg = "acquisition method " + sample.m_bstrAcqMethod + " does not exist";
                    AcqEngines.Instrument.Trace(errMsg);
                    break;
                }
                foreach (ACQ_ResourceState state in new[] { ACQ_ResourceState.ACQRS_PREPARING, ACQ_ResourceState.ACQRS_EQUILIBRATING,
                    ACQ_ResourceState.ACQRS_STARTING, ACQ_ResourceState.ACQRS_RUNNING, ACQ_ResourceState.ACQRS_POSTRUNDELAY })
                {
                    if (AcqEngines.Instrument.AbortRequested)
                        break;
                    AcqEngines.Instrument.Notify(state);
                }
                if (AcqEngines.Instrument.AbortRequested)
                {
                    result = EnumWklRunResultState.WklRRSAborted;
                    break;
                }
                Directory.CreateDirectory(sample.m_bstrDataFileName);
                File.WriteAllLines(Path.Combine(sample.m_bstrDataFileName, "sample.txt"), new[] {
                    "Name=" + sample.m_bstrSampleName, "Position=" + sample.m_bstrSamplePosition,
                    "Method=" + sample.m_bstrAcqMethod, "Description=" + sample.m_bstrDescription });
                AcqEngines.Instrument.Call(() => OnAcquisitionSampleRunEnd?.Invoke(batch, entry.Key));
            }
            AcqEngines.Instrument.Notify(ACQ_ResourceState.ACQRS_STANDBY);
            AcqEngines.Instrument.Trace("worklist ended: " + result);
            AcqEngines.Instrument.Worklist = null;
            AcqEngines.Instrument.Call(() => ExecutionComplete?.Invoke(result, 0, errMsg));
        }
    }
}

namespace AcqEngines
{
    /// <summary>
    /// The one simulated mass spectrometer that the engines share.
    /// </summary>
    static class Instrument
    {
        public const string MSDeviceID = "MS1";
        public const string Name = "Simulated MS";
        /// <summary>Pause after each run-state change.</summary>
        const int StepMilliseconds = 300;
        /// <summary>The trace settings that the component writes for the acquisition software.</summary>
        const string TraceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Agilent\Cerity\Trace";

        public static event Action<ACQ_ResourceState> RunStateChanged;
        public static volatile AgtPicWklDataManager Worklist;
        public static volatile bool AbortRequested;

        /// <summary>
        /// Delivers a run-state change on its own thread, as COM does to a multithreaded client.
        /// </summary>
        public static void Notify(ACQ_ResourceState state)
        {
            Trace("run state " + state);
            new Thread(() => Call(() => RunStateChanged?.Invoke(state))).Start();
            Thread.Sleep(StepMilliseconds);
        }

        /// <summary>
        /// Calls a client's handler; its exception goes back to the source, as COM returns it.
        /// </summary>
        public static void Call(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appends a step to the trace file while tracing to a file is switched on.
        /// </summary>
        public static void Trace(string step)
        {
            lock (typeof(Instrument))
            {
                if (Registry.GetValue(TraceKey, "TraceFlag", null) as string == "1" &&
                    Registry.GetValue(TraceKey, "WriteToFile", null) as string == "1")
                {
                    File.AppendAllText((string)Registry.GetValue(TraceKey, "TraceFile", null),
                        DateTime.Now.ToString("HH:mm:ss.fff") + " " + step + Environment.NewLine);
                }
            }
        }
    }
}
