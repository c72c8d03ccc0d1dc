using System;
using System.IO;
using System.Threading;
using Xunit;

namespace RFMassHunterS.Tests
{
    /// <summary>
    /// Start, the two connections, log forwarding and disconnect.
    /// </summary>
    [Collection("Station")]
    public class ComponentTests
    {
        readonly Station _station;

        public ComponentTests(Station station)
        {
            _station = station;
        }

        [Fact]
        public void Start_serves_the_config_and_writes_the_log()
        {
            // The config's EQUILIBRATE_TIMEOUT of 90.6 is expected back as the whole number 91.
            Assert.Equal(0, _station.MassSpec.max_equilibrate_time(out int sec));
            Assert.Equal(91, sec);
            // Opened with FileShare.ReadWrite so the read does not clash with the component, which
            // may still hold its log open for writing.
            using (StreamReader log = new StreamReader(new FileStream(_station.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("started iserver using interface name = RFMassHunterS", log.ReadToEnd());
        }

        [Fact]
        public void Start_fails_on_a_config_without_required_items_naming_each()
        {
            string config = Path.Combine(_station.Root, "incomplete.cfg");
            Station.WriteConfig(config, "EQUILIBRATE_METHOD = Equilibrate.m", "TRACE_MASSHUNTER_ERROR = 1");

            // Only two of the six items are written, so construction must throw and name the four
            // absent ones in this order.
            Exception e = Assert.Throws<Exception>(() => new RFMassHunterS("Incomplete", Path.Combine(_station.Root, "incomplete.log"), config));

            Assert.Equal("Missing cfg vals : BASE_DATA_DIR METHOD_DIRECTORY EQUILIBRATE_TIMEOUT STARTACQ_TIMEOUT", e.Message);
        }

        [Fact]
        public void Connect_rem_server_connects_only_where_the_control_system_listens()
        {
            // A component of its own, which has never been connected.
            RFMassHunterS component = new RFMassHunterS("NeverConnected", Path.Combine(_station.Root, "never.log"), _station.ConfigPath);

            component.connect_rem_server("localhost", Station.RapidFirePort + 1);
            Thread.Sleep(1000);
            component.is_connected_rem_server(out int connected);
            Assert.Equal(0, connected);

            component.connect_rem_server("localhost", Station.RapidFirePort);
            Assert.True(Station.WaitFor(() => component.is_connected_rem_server(out int now) == 0 && now == 1));
        }

        [Fact]
        public void Connect_mass_spec_is_accepted_only_when_the_address_and_the_port_match()
        {
            // Start from a known connected state, since earlier tests share this component.
            _station.Connect();
            Func<bool> connected = _station.MassSpecConnected;

            _station.MassSpec.disconnect();
            Assert.True(Station.WaitFor(() => !connected()));
            // Each of these three calls has a wrong host, a wrong port or both, and none may
            // connect.
            _station.MassSpec.connect_mass_spec("elsewhere", Station.RapidFirePort + 1);
            _station.MassSpec.connect_mass_spec("elsewhere", Station.RapidFirePort);
            _station.MassSpec.connect_mass_spec("localhost", Station.RapidFirePort + 1);
            Thread.Sleep(1000);
            Assert.False(connected());

            _station.MassSpec.connect_mass_spec("localhost", Station.RapidFirePort);
            Assert.True(Station.WaitFor(connected));

            _station.MassSpec.get_instrument_name(out string name);
            Assert.Equal("Simulated MS", name);
        }

        [Fact]
        public void Log_lines_at_or_below_the_log_level_reach_the_control_system()
        {
            _station.Connect();
            // Printed output accumulates across tests, so only lines after this count are
            // searched.
            int mark = _station.Mark();

            _station.MassSpec.connect_mass_spec("localhost", Station.RapidFirePort);
            _station.MassSpec.MassHunterBusy(out int busy);

            Assert.True(Station.WaitFor(() => _station.Printed("RFMassHunterS:Task: ConnectMassSpecOp success", mark)));
            Assert.True(_station.Printed("RFMassHunterS:Task: Run ConnectMassSpec", mark));
            // The busy line comes from the caller's thread, so it may be read after the worker's lines.
            Assert.True(Station.WaitFor(() => _station.Printed("RFMassHunterS:MassHunter Busy called", mark)));
            // The engine states are logged at LOG_HIGH, above the component's level.
            Assert.False(_station.Printed("engine state", mark));
        }

        [Fact]
        public void Disconnect_leaves_the_mass_spec_unconnected()
        {
            _station.Connect();

            // The unconnected state is polled for, not read once, because it may change only after
            // the call returns.
            _station.MassSpec.disconnect();

            Assert.True(Station.WaitFor(() => !_station.MassSpecConnected()));
        }
    }
}
