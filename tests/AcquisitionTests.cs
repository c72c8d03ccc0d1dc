/*
 * xUnit tests that drive the component through its IMassSpec calls on the Station helper and check
 * the effects on the simulated instrument. They look at folders and sample records under DataDir,
 * the acquisition status, error codes and messages, printed stop_batch_run lines and the
 * registry-named trace file. Results arrive asynchronously, so checks poll with Station.WaitFor.
 * Mark is taken before an action and passed to Printed, to tie the expected output to that action.
 * The Collection attribute puts the class in the Station collection, whose tests xUnit does not
 * run in parallel with each other.
 */
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using ACQSTATUS = Biocius.BTIF.IMassSpec_ENUMS.ACQSTATUS;

namespace RFMassHunterS.Tests
{
    /// <summary>
    /// Samples, runs, stop, equilibrate, standby, errors and the trace, on the simulated instrument.
    /// </summary>
    [Collection("Station")]
    public class AcquisitionTests
    {
        /// <summary>
        /// The registry key holding the trace settings that StartTracedSample polls and reads.
        /// </summary>
        const string TraceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Agilent\Cerity\Trace";
        readonly Station _station;

        public AcquisitionTests(Station station)
        {
            _station = station;
            // xUnit builds a new instance for every test, so each test starts connected, even
            // after the trace test has disconnected.
            _station.Connect();
        }

        string SampleFile(string batch, string name)
        {
            // For example, batch Run and name S1 give DataDir\Run\S1.d\sample.txt.
            return Path.Combine(_station.DataDir, batch, name + ".d", "sample.txt");
        }

        [Fact]
        public void Set_sample_makes_the_batch_folder_or_stops_the_batch()
        {
            _station.MassSpec.set_sample("SetSample", "S1", "Sample.m");
            Assert.True(Station.WaitFor(() => Directory.Exists(Path.Combine(_station.DataDir, "SetSample"))));

            // A plain file named AFile means AFile/Batch cannot be created as a folder, which
            // forces the data-directory error.
            File.WriteAllText(Path.Combine(_station.DataDir, "AFile"), "");
            int mark = _station.Mark();
            _station.MassSpec.set_sample("AFile/Batch", "S1", "Sample.m");

            Assert.True(Station.WaitFor(() => _station.Printed("stop_batch_run 1 AddSampleToWorkListOp Error : failed to create data directory", mark)));
            _station.MassSpec.GetErrorMsg(-2, out string msg);
            Assert.Equal("AddSampleToWorkListOp Error : failed to create data directory", msg);
        }

        [Fact]
        public void Start_acq_runs_the_sample_and_reports_the_run()
        {
            _station.MassSpec.set_sample("Run", "S1", "Sample.m");
            _station.MassSpec.start_acq(out double delay);
            // A second run waits in the worker until the first has ended.
            _station.MassSpec.RunWorkList();

            Assert.Equal(12.5, delay);
            Assert.True(Station.WaitFor(() => _station.Status() == (int)ACQSTATUS.RUNNING));
            Assert.True(_station.WorkListRunning());
            Assert.True(Station.WaitFor(() => _station.MassSpec.MassHunterBusy(out int busy) == 0 && busy == 1));
            Assert.True(Station.WaitFor(() => File.Exists(SampleFile("Run", "S1"))));
            // Only S1 and Sample.m come from the test. Position A1, the MethodDir prefix and the
            // description RapidFireSample are not passed in, yet the record must hold them in this
            // order.
            Assert.Equal(new[] { "Name=S1", "Position=A1", "Method=" + _station.MethodDir + "\\Sample.m", "Description=RapidFireSample" },
                File.ReadAllLines(SampleFile("Run", "S1")));
            Assert.True(Station.WaitFor(_station.Ended));
        }

        [Fact]
        public void A_run_with_a_missing_method_reports_error_3_once_and_stops_the_batch()
        {
            int mark = _station.Mark();
            _station.MassSpec.set_sample("NoMethod", "S1", "Missing.m");
            _station.MassSpec.RunWorkList();

            Assert.True(Station.WaitFor(() => _station.Printed("stop_batch_run 1 acquisition method", mark)));
            // Two reads in a row show that the code is cleared once read: the first call gives 3
            // and the second gives 0.
            _station.MassSpec.GetLastError(out int first);
            _station.MassSpec.GetLastError(out int second);
            _station.MassSpec.GetErrorMsg(3, out string msg);
            Assert.Equal(3, first);
            Assert.Equal(0, second);
            Assert.Equal("acquisition method " + _station.MethodDir + "\\Missing.m does not exist", msg);
            // The method check fails before the sample is acquired, so no sample record is
            // written.
            Assert.False(File.Exists(SampleFile("NoMethod", "S1")));
        }

        [Fact]
        public void Stop_acq_aborts_the_running_worklist()
        {
            _station.MassSpec.set_sample("Stop", "S1", "Sample.m");
            _station.MassSpec.start_acq(out double delay);
            // Stopping only once the worklist is running makes the abort hit an active run rather
            // than one not yet started.
            Assert.True(Station.WaitFor(_station.WorkListRunning));
            int mark = _station.Mark();

            _station.MassSpec.stop_acq();

            Assert.True(Station.WaitFor(() => _station.Printed("Worklist execution result : WklRRSAborted", mark)));
            Assert.False(_station.WorkListRunning());
            // The abort ends the sample before its data folder and record are written.
            Assert.False(File.Exists(SampleFile("Stop", "S1")));
        }

        [Fact]
        public void Equilibrate_runs_the_equilibrate_method_until_complete()
        {
            _station.MassSpec.equilibrate();

            Assert.True(Station.WaitFor(() => _station.Status() == (int)ACQSTATUS.EQUILIBRATING));
            // EQUILIBRATE_COMPLETE alone is not enough here; Ended is also required, so the
            // equilibration worklist must have finished.
            Assert.True(Station.WaitFor(() => _station.Status() == (int)ACQSTATUS.EQUILIBRATE_COMPLETE && _station.Ended()));
            // Equilibration runs as an ordinary sample named equilibrate in batch equilibrate,
            // using the Equilibrate.m method.
            Assert.Contains("Method=" + _station.MethodDir + "\\Equilibrate.m", File.ReadAllLines(SampleFile("equilibrate", "equilibrate")));
        }

        [Fact]
        public void Standby_reaches_the_instrument_and_its_status()
        {
            _station.MassSpec.set_sample("Standby", "S1", "Sample.m");
            _station.MassSpec.RunWorkList();
            Assert.True(Station.WaitFor(() => File.Exists(SampleFile("Standby", "S1")) && _station.Ended()));
            // After a completed run the status settles at EQUILIBRATE_COMPLETE, so the move to
            // IDLE below can only come from standby.
            Assert.True(Station.WaitFor(() => _station.Status() == (int)ACQSTATUS.EQUILIBRATE_COMPLETE));

            _station.MassSpec.standby();

            Assert.True(Station.WaitFor(() => _station.Status() == (int)ACQSTATUS.IDLE));
        }

        [Fact]
        public void Trace_file_is_deleted_after_a_good_run_and_kept_after_errors()
        {
            // A trace that an earlier set_sample left running is ended by the next end of a
            // trace, and the one after ends any: each disconnect ends one, on its own thread.
            _station.MassSpec.disconnect();
            _station.MassSpec.disconnect();
            Assert.True(Station.WaitFor(() => !_station.MassSpecConnected() && _station.Ended()));
            // The fixed 2.5 s pause lets the threads started by the two disconnects finish ending
            // their traces before the reconnect.
            Thread.Sleep(2500);
            _station.Connect();

            string good = StartTracedSample("TraceGood", "Sample.m");
            _station.MassSpec.RunWorkList();
            Assert.True(Station.WaitFor(() => File.Exists(good)));
            // The longer limit of 30 allows for the trace file being removed only some time after
            // the good run has ended.
            Assert.True(Station.WaitFor(() => !File.Exists(good), 30));

            string bad = StartTracedSample("TraceBad", "Missing.m");
            int mark = _station.Mark();
            _station.MassSpec.RunWorkList();
            Assert.True(Station.WaitFor(() => _station.Printed("saving MassHunter trace with error", mark)));
            // WaitFor returning false means the file existed throughout the wait with limit 6, so
            // the trace is kept after the error.
            Assert.False(Station.WaitFor(() => !File.Exists(bad), 6));
        }

        /// <summary>
        /// Sets a sample and returns the trace file named in the registry for it.
        /// </summary>
        string StartTracedSample(string batch, string method)
        {
            string batchDir = Path.Combine(_station.DataDir, batch);
            _station.MassSpec.set_sample(batch, "S1", method);
            // This polls until tracing to a file is switched on for this batch. That means the
            // registry names a trace file under the batch folder, and TraceFlag and WriteToFile
            // both read 1.
            Assert.True(Station.WaitFor(() => (Registry.GetValue(TraceKey, "TraceFile", "") as string).StartsWith(batchDir) &&
                Registry.GetValue(TraceKey, "TraceFlag", null) as string == "1" && Registry.GetValue(TraceKey, "WriteToFile", null) as string == "1"));
            return (string)Registry.GetValue(TraceKey, "TraceFile", null);
        }
    }
}
