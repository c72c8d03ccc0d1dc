using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Biocius.BTIF;
using Xunit;

namespace RFMassHunterS.Tests
{
    [CollectionDefinition("Station")]
    public class StationCollection : ICollectionFixture<Station>
    {
    }

    /// <summary>
    /// The component as the control system starts it, named RFMassHunterS and served on this
    /// machine, with the control-system stand-in running beside it as its own process. Shared by
    /// all tests, which run one at a time.
    /// </summary>
    public sealed class Station : IDisposable
    {
        public const int RapidFirePort = 9601;
        public static readonly int ComponentPort = int.Parse(Environment.GetEnvironmentVariable("BTIF_PORT") ?? "9600");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "rfmasshunters-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string DataDir;
        public readonly string MethodDir;
        public readonly string ConfigPath;
        public readonly string LogPath;
        public readonly IMassSpec MassSpec;
        readonly Process _controlSystem;
        readonly List<string> _output = new List<string>();

        public Station()
        {
            DataDir = Path.Combine(Root, "data");
            MethodDir = Path.Combine(Root, "methods");
            ConfigPath = Path.Combine(Root, "RFMassHunterS.cfg");
            LogPath = Path.Combine(Root, "RFMassHunterS.log");
            Directory.CreateDirectory(Path.Combine(MethodDir, "Sample.m"));
            Directory.CreateDirectory(Path.Combine(MethodDir, "Equilibrate.m"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            WriteConfig(ConfigPath, "BASE_DATA_DIR = " + DataDir, "METHOD_DIRECTORY = " + MethodDir,
                "EQUILIBRATE_METHOD = Equilibrate.m", "EQUILIBRATE_TIMEOUT = 90.6", "STARTACQ_TIMEOUT = 12.5",
                "TRACE_MASSHUNTER_ERROR = 1");

            new RFMassHunterS("RFMassHunterS", LogPath, ConfigPath);
            MassSpec = (IMassSpec)Activator.GetObject(typeof(IMassSpec), "tcp://localhost:" + ComponentPort + "/RFMassHunterS");

            _controlSystem = Process.Start(new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ControlSystem.exe") + "\" " + RapidFirePort + " " + ComponentPort + " RFMassHunterS")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            DataReceivedEventHandler collect = (sender, e) =>
            {
                if (e.Data != null)
                    lock (_output) _output.Add(e.Data);
            };
            _controlSystem.OutputDataReceived += collect;
            _controlSystem.ErrorDataReceived += collect;
            _controlSystem.BeginOutputReadLine();
            _controlSystem.BeginErrorReadLine();
            Assert.True(WaitFor(() => Printed("ready", 0)), "the control-system stand-in did not start: " + string.Join("\n", _output));
        }

        public static void WriteConfig(string path, params string[] lines)
        {
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Polls until the condition holds; false when it still does not after the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>How many lines the control system has printed so far.</summary>
        public int Mark()
        {
            lock (_output) return _output.Count;
        }

        /// <summary>Whether the control system printed a line holding text after the mark.</summary>
        public bool Printed(string text, int mark)
        {
            lock (_output) return _output.Skip(mark).Any(line => line.Contains(text));
        }

        /// <summary>
        /// Connects the component to the control system and then to the instrument, as the control
        /// system does before a batch.
        /// </summary>
        public void Connect()
        {
            MassSpec.connect_rem_server("localhost", RapidFirePort);
            Assert.True(WaitFor(() => MassSpec.is_connected_rem_server(out int rem) == 0 && rem == 1));
            MassSpec.connect_mass_spec("localhost", RapidFirePort);
            Assert.True(WaitFor(MassSpecConnected));
        }

        public bool MassSpecConnected()
        {
            MassSpec.is_connected_mass_spec(out int connected);
            return connected == 1;
        }

        /// <summary>No worklist runs and the worker is idle.</summary>
        public bool Ended()
        {
            MassSpec.MassHunterBusy(out int busy);
            return busy == 0 && !WorkListRunning();
        }

        public int Status()
        {
            MassSpec.get_acq_status(out int status);
            return status;
        }

        public bool WorkListRunning()
        {
            MassSpec.GetWorkListStatus(out int running);
            return running == 1;
        }

        public void Dispose()
        {
            WaitFor(Ended);
            _controlSystem.StandardInput.Close();
            if (!_controlSystem.WaitForExit(5000))
                _controlSystem.Kill();
        }
    }
}
