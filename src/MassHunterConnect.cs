/*
 * Sets up the link to the acquisition software and starts fresh worklists. ConnectToMassHunter
 * creates the engine launcher and checks the engines. It then creates the acquisition and worklist
 * engines and hooks their events, each only while its field is still null. Last, it reads the mass
 * spectrometer's ID and name into the shared data. NewWorkList replaces the worklist data manager
 * and the sample info with new, empty ones.
 */
using System;

using HpChemIfc;
using AGTPICWORKLISTLib;
using AgtVoyEngLauncherLib;
using AgtVoyWklsEngLib;
using AgtVoyAcgEngLib;

using LOG_LEVEL = Biocius.BTIF.IComponent_ENUMS.LOG_LEVEL;

namespace RFMassHunterS
{
    partial class MassHunterTaskThread
    {
        /// <summary>
        /// Connects to the acquisition engines once they are all started. The engines are made and
        /// their events registered on the first connection; a later one reuses them, as disconnect
        /// keeps them.
        /// </summary>
        private bool ConnectToMassHunter()
        {
            try
            {
                if (_picLauncher == null)
                    _picLauncher = new AgtVoyEngLauncher();
                // The launcher is created before the check. A failed check is thrown so that it
                // takes the same path as any engine error: one log line and a false result.
                if (!CheckEngines())
                    throw new Exception("the acquisition engines are not all started");

                // Handlers are attached only when an engine is first created. Reconnecting reuses
                // the engine, and a second += there would deliver every event twice.
                if (_acqEng == null)
                {
                    _acqEng = new AgtVoyAcqEng();
                    _chemNotifySinkMS = (IChemNotifySink_Event)_acqEng;
                    _chemNotifySinkMS.NotifyChanged += NotifyChangedMS;
                }
                if (_wklsEng == null)
                {
                    _wklsEng = new AgtVoyWklsEng();
                    _wklsEng.OnJobRunStartWithData += OnJobRunStartWithData;
                    _wklsEng.OnJobRunStart += OnJobRunStart;
                    _wklsEng.OnAcquisitionSampleRunStartWithData += OnAcquisitionSampleRunStartWithData;
                    _wklsEng.OnRunStart += OnRunStart;
                    _wklsEng.ExecutionComplete += ExecutionCompleteHandler;
                    _wklsEng.OnAcquisitionSampleRunEnd += OnAcquisitionSampleRunEnd;
                    _wklsEng.OnAcquisitionSampleRunStart += OnAcquisitionSampleRunStart;
                }

                // The device ID is read on every connection, even when the engines are reused, and
                // the name lookup below depends on it.
                massSpecID = _acqEng.GetMSDeviceID();
                _sharedData.InstrumentName = _acqEng.GetDeviceName(massSpecID);
                // ConnectedMS is set only after both the ID and the name calls succeed. If either
                // throws, the flag keeps whatever value it had and the method returns false.
                _sharedData.ConnectedMS = true;
                log("connected to " + _sharedData.InstrumentName + " (" + massSpecID + ")", LOG_LEVEL.LOG_WARNING);
                return true;
            }
            catch (Exception e)
            {
                log("ConnectToMassHunter Error : " + e.Message, LOG_LEVEL.LOG_WARNING);
                return false;
            }
        }

        /// <summary>
        /// Starts a new one-sample worklist with an empty sample.
        /// </summary>
        private void NewWorkList()
        {
            // Each call drops the previous data manager and sample info, so samples set on the old
            // worklist are no longer reachable through these fields.
            _wdm = new AgtPicWklDataManager();
            sampleInfo = new SWkl_SampleInfo();
        }
    }
}
