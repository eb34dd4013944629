using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using GoodWeStandIn;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    public class DriverTests
    {
        [ModuleInitializer]
        internal static void BroadcastAtLoopback()
        {
            Environment.SetEnvironmentVariable(SOLNOTECUdp.cTargetsSetting, "127.255.255.255");
        }

        static StandIn Serve(int tcpPort, params string[] inverters)
        {
            StandIn standIn = new StandIn(tcpPort, inverters.Select(SimulatedInverter.Parse).ToList());
            standIn.Start();
            return standIn;
        }

        /// <summary>
        /// The driver's callbacks can run on other threads, so each list is changed under a lock on
        /// the recorder. Tests read the lists directly once Wait has returned or the calls have
        /// finished.
        /// </summary>
        class Recorder
        {
            public readonly List<string> added = new List<string>();
            public readonly List<SOLNOTECBaseDevice> updated = new List<SOLNOTECBaseDevice>();
            public readonly List<string> errors = new List<string>();
            public int invalid;

            public SOLNOTECGoodWe Driver()
            {
                return new SOLNOTECGoodWe
                {
                    searchSeconds = 1,
                    pollingSeconds = 60,
                    onAdd = d => { lock (this) added.Add(d.Name); },
                    onUpdate = d => { lock (this) updated.Add(d); },
                    onError = e => { lock (this) errors.Add(e); },
                    onInvalidIP = () => ++invalid,
                };
            }

            /// <summary>
            /// Checks the condition up to 50 times, 100 ms apart, so it gives up after about 5
            /// seconds. The last check holds the lock, so the answer matches a settled list.
            /// </summary>
            public bool Wait(Func<bool> done)
            {
                for (int i = 0; i < 50 && !done(); i++)
                    Thread.Sleep(100);
                lock (this) return done();
            }
        }

        [Fact]
        public void SearchLinksNumberedSensorsRefreshUpdatesAndDisposeMarksUnavailable()
        {
            using StandIn standIn = Serve(0, "127.0.0.3,SN02,GW3000-NS,V2.1", "127.0.0.2,SN01,GW5000-EH,V1.2,battery");
            Recorder r = new Recorder();
            SOLNOTECGoodWe driver = r.Driver();
            int status = 0;
            driver.onStatus = d => ++status;

            Assert.True(driver.Link("", 0, true));
            Assert.Equal("127.0.0.2,127.0.0.3", driver.Address);
            Assert.Equal(new[] { "Solar 1", "Grid Import 1", "Grid Export 1", "House Use 1", "Battery 1", "Solar 2", "Grid Import 2", "Grid Export 2", "House Use 2" }, r.added);
            Assert.Equal(1, status);
            Assert.Equal("SN01", driver.Inverters[0].SerialNumber);

            // Live PV1 is 1500 + 10 × (second % 100), so after a new second the value differs. For
            // example, second 41 gives 1910 and second 42 gives 1920, so the refresh has a change
            // to report.
            Thread.Sleep(1100); // PV power follows the clock
            driver.Refresh();
            Assert.True(r.Wait(() => r.updated.Any(d => d.Name == "Solar 1")));

            r.updated.Clear();
            driver.Dispose();
            // Nine unavailable updates, one for each sensor added at link time.
            Assert.Equal(9, r.updated.Count(d => !d.isAvailable));
        }

        [Fact]
        public void ConfiguredAddressReadsOverTcpAndRefusedBatteryLeavesNoBattery()
        {
            using StandIn standIn = Serve(15020, "127.0.0.2,SN01,GW5000-EH,V1.2,refuse-battery");
            Recorder r = new Recorder();
            SOLNOTECGoodWe driver = r.Driver();

            Assert.True(driver.Link("127.0.0.2", 15020, false));
            Assert.Equal(new[] { "Solar", "Grid Import", "Grid Export", "House Use" }, r.added);
            Assert.Equal("GW5000-EH", driver.Inverters[0].Model);
            // refuse-battery reports battery power in the live block but answers exception 2 for
            // the battery block, and the test expects no battery to be kept.
            Assert.Equal(false, driver.Inverters[0].hasBattery);
            driver.Dispose();
        }

        [Fact]
        public void CheckAddressTellsNameplateExceptionAndSilence()
        {
            using StandIn standIn = Serve(15021, "127.0.0.2,SN01,GW5000-EH,V1.2", "127.0.0.3,SN02,GW3000-NS,V2.1,noplate");
            SOLNOTECGoodWe driver = new SOLNOTECGoodWe();

            Assert.True(driver.checkAddress("127.0.0.2"));
            Assert.True(driver.checkAddress("127.0.0.2", 15021));
            Assert.False(driver.checkAddress("127.0.0.3"));
            Assert.Null(driver.checkAddress("127.0.0.9"));
            Assert.Null(driver.checkAddress(" "));
        }

        [Fact]
        public void AnswerWithBadCrcIsNoAnswer()
        {
            using Socket fake = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            fake.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.5"), SOLNOTECGoodWe.cPort));
            // The reader thread ends when the using block disposes the socket and ReceiveFrom
            // throws. Being a background thread, it never holds the process open.
            new Thread(() =>
            {
                byte[] buffer = new byte[256];
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    while (true)
                    {
                        fake.ReceiveFrom(buffer, ref remote);
                        // The byte count 66 claims 33 registers, but the data and the closing
                        // bytes stay zero instead of carrying a CRC. The test expects this answer
                        // to be treated like silence, so checkAddress gives null.
                        byte[] reply = new byte[5 + 3 + 66 + 2];
                        reply[0] = 0xAA; reply[1] = 0x55; reply[2] = SOLNOTECGoodWe.cUnit; reply[3] = 3; reply[4] = 66;
                        fake.SendTo(reply, remote);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            Assert.Null(new SOLNOTECGoodWe().checkAddress("127.0.0.5"));
        }

        [Fact]
        public void UnitAtTwoAddressesIsOneInverterReadOncePerCycleAndTracesToConsole()
        {
            using StandIn standIn = Serve(0, "127.0.0.2,SN01,GW5000-EH,V1.2", "127.0.0.4,SN01,GW5000-EH,V1.2");
            Recorder r = new Recorder();
            SOLNOTECGoodWe driver = r.Driver();
            Assert.True(driver.Link("127.0.0.2,127.0.0.4", 0, false));
            // Both addresses report serial SN01 and are expected to merge into one inverter with
            // four unnumbered sensors.
            Assert.Single(driver.Inverters);
            Assert.Equal(4, r.added.Count);

            List<string> lines = new List<string>();
            driver.setConsole(line => { lock (lines) lines.Add(line); });
            driver.pollingUpdate();
            // Only one Deliver is traced for the merged inverter in one poll, and it comes from
            // the first address.
            Assert.Single(lines, l => l == "GoodWeInverter.Deliver(127.0.0.2)");
            Assert.Contains(lines, l => l.StartsWith("<SOLNOTECGoodWe> - Poll()"));
            Assert.Contains(lines, l => l.StartsWith("Deliver(GoodWe SN01-solar)"));
            driver.Dispose();
        }

        [Fact]
        public void NameplateErrorIsReportedOnceAndThirdFailedReadMarksUnavailable()
        {
            Recorder r = new Recorder();
            SOLNOTECGoodWe driver = r.Driver();
            StandIn standIn = Serve(0, "127.0.0.2,SN01,GW5000-EH,V1.2", "127.0.0.3,SN02,GW3000-NS,V2.1,noplate");
            Assert.True(driver.Link("127.0.0.2,127.0.0.3", 0, false));
            driver.pollingUpdate();
            // The noplate inverter's error is expected once, though both link and poll reach it.
            Assert.Single(r.errors);

            standIn.Dispose();
            // Two silent polls must leave every sensor available. The third marks the four sensors
            // unavailable and the inverter no longer connectable.
            driver.pollingUpdate();
            driver.pollingUpdate();
            Assert.DoesNotContain(r.updated, d => !d.isAvailable);
            driver.pollingUpdate();
            Assert.Equal(4, r.updated.Count(d => !d.isAvailable));
            Assert.Equal(false, driver.Inverters[0].Connectable);
            driver.Dispose();
        }

        [Fact]
        public void LinkWithoutAddressesReportsInvalidIP()
        {
            Recorder r = new Recorder();
            SOLNOTECGoodWe driver = r.Driver();
            // Splitting " ; " leaves no address, so Link fails and onInvalidIP is called once.
            Assert.False(driver.Link(" ; ", 0, false));
            Assert.Equal(1, r.invalid);
            driver.Dispose();
        }
    }
}
