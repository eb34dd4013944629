/*
 * Finds GoodWe inverters by UDP broadcast and/or configured addresses, then reads each one over
 * Modbus on a timer, turning nameplate, live and battery registers into inverter and sensor
 * objects that are published to the host. Link runs in a fixed order: Dispose the old polling,
 * bump the link token, reset failure and publication state, discover and merge addresses, run one
 * synchronous Poll, and only then start the timed polling whose callback is pollingUpdate. Every
 * Poll captures the link token and abandons its cycle once Dispose or a newer Link has changed it.
 * One inverter exists per serial number, so several addresses of the same unit share one object.
 * An inverter's sensors are marked unavailable on its third consecutive failed read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
	{

	/// <summary>
	/// A driver for GoodWe inverters, speaking Modbus to the WiFi kit or LAN stick.
	/// </summary>
	public class SOLNOTECGoodWe : SOLNOTECBaseActions
		{
		/// <summary>Data port of the WiFi kit / LAN stick.</summary>
		public const Int32 cPort = 8899;
		/// <summary>Modbus/TCP port.</summary>
		public const Int32 cTcpPort = 502;
		/// <summary>The WiFi kit's UDP discovery port.</summary>
		public const Int32 cDiscoveryPort = 48899;
		/// <summary>The discovery datagram.</summary>
		public const string cDiscovery = "WIFIKIT-214028-READ";

		/// <summary>GoodWe's nominal slave ID for a direct LAN stick.</summary>
		public const byte cUnit = 0xF7;
		public const string cManufacturer = "GoodWe";

		/// <summary>
		/// Invoked with this driver at the end of every Poll that read at least one inverter.
		/// </summary>
		public Action<SOLNOTECGoodWe> onStatus;

		private SOLNOTECPolling polling;
		/// <summary>
		/// Link token. Dispose bumps it, so a late poll that sees a different value stops.
		/// </summary>
		private volatile Int32 linkToken;
		/// <summary>
		/// Set by Link; while true, pollingUpdate may run discovery again before polling.
		/// </summary>
		private Boolean searchEnabled;
		/// <summary>
		/// New opens a UDP session when the port equals cPort and TCP for any other port, so
		/// setting cTcpPort switches the transport.
		/// </summary>
		private Int32 modbusPort = cPort;
		private Byte unit = cUnit;
		/// <summary>
		/// Read turns this into milliseconds with a floor of one second: 0 gives 1000 ms and 2
		/// gives 2000 ms.
		/// </summary>
		private Int32 timeout = 2;
		/// <summary>
		/// Search waits Max(1, value) * 500 ms after each of its two sends, so 3 gives 1500 ms per
		/// send and 3000 ms in total.
		/// </summary>
		private Int32 searchTime = 3;
		private List<GoodWeInverter> inverterList = new List<GoodWeInverter>();
		/// <summary>
		/// Guards the inverter list, the polled addresses, the link token and the polling.
		/// </summary>
		private readonly object dataLock = new object();
		/// <summary>
		/// Guards a whole poll cycle and the per-link failure sets.
		/// </summary>
		private readonly object pollLock = new object();
		/// <summary>The addresses being polled.</summary>
		private List<string> pollAddresses = new List<string>();
		/// <summary>The configured addresses.</summary>
		private List<string> configuredAddresses = new List<string>();
		/// <summary>Addresses whose nameplate read failure has already been reported.</summary>
		private readonly HashSet<string> failedAddresses = new HashSet<string>();
		/// <summary>IDs of the sensors already published.</summary>
		private readonly HashSet<string> publishedIds = new HashSet<string>();

		public Int32 ModbusPort
			{
			get { return modbusPort; }
			set { modbusPort = value; }
			}

		public Byte Unit
			{
			get { return unit; }
			set { unit = value; }
			}

		/// <summary>Per-read timeout, seconds.</summary>
		public Int32 timeoutSeconds
			{
			get { return timeout; }
			set { timeout = value; }
			}

		public Int32 searchSeconds
			{
			get { return searchTime; }
			set { searchTime = value; }
			}

		/// <summary>
		/// One entry per physical inverter.
		/// </summary>
		public List<GoodWeInverter> Inverters
			{
			get { return inverterList; }
			}

		private void setInverters(List<GoodWeInverter> inverters)
			{
			inverterList = inverters;
			}

		public override string ToString()
			{
			return "GoodWe " + string.Join(",", pollAddresses);
			}

		public void setConsole(Action<string> console)
			{
			onConsole = console;
			onConsole?.Invoke("<SOLNOTECGoodWe> - setConsole() : Start");
			try
				{
				if(polling != null) polling.onConsole = console;
				List<GoodWeInverter> inverters;
				// The list is copied under dataLock so that Create adding an inverter cannot
				// disturb the loop.
				lock(dataLock) inverters = Inverters.ToList();
				foreach(GoodWeInverter inv in inverters)
					{
					inv.onConsole = console;
					foreach(GoodWeSensor s in inv.Sensors.ToList()) s.onConsole = console;
					}
				}
			catch(Exception ex) { onException?.Invoke("<SOLNOTECGoodWe> - setConsole() : Start", ex); }
			}
		//----------------------------------------------------------------------------------
		/// <summary> Connect to the inverter(s) and begin polling. </summary>
		/// <param name="addresses"> One or more configured addresses. </param>
		/// <param name="search"> Broadcast discovery is performed when true, in
		/// addition to probing every configured address. </param>
		public bool Link(string addresses = "", Int32 port = 0, Boolean search = true)
			{
			onConsole?.Invoke($"<SOLNOTECGoodWe> - Link() : Addresses = {addresses}, Port = {port}, Search = {search}");
			try
				{
				// A rediscovery must replace the previous polling.
				Dispose();

				// A port of 0 or less keeps the current ModbusPort.
				if(port > 0) ModbusPort = port;
				Int32 token;
				// linkToken is bumped after Dispose and captured in token; the checks in Poll and the
				// check before starting polling compare against it.
				lock(dataLock)
					{
					++linkToken;
					token = linkToken;
					}
				// Clearing publishedIds makes the next Poll announce every sensor again through
				// onAdd. A null Battery stays null, and any known value is set to true.
				lock(pollLock)
					{
					failedAddresses.Clear();
					publishedIds.Clear();
					foreach(GoodWeInverter inverter in Inverters)
						{
						inverter.failures = 0;
						inverter.hasBattery = inverter.Battery == null ? null : true;
						}
					}

				configuredAddresses = SOLNOTECUdp.addressList(addresses ?? string.Empty, onConsole);
				searchEnabled = search;
				// With search off, only the configured addresses are polled.
				List<string> hosts = Merge(search ? Search() : new List<string>());
				lock(dataLock)
					{
					pollAddresses = hosts;
					Address = string.Join(",", hosts);
					}
				// An empty list is reported, but Link still polls once and still starts the timer.
				if(hosts.Count == 0)
					{
					onConsole?.Invoke("<SOLNOTECGoodWe> - Link() : No address configured, none found");
					onInvalidIP?.Invoke();
					}

				Boolean ok = false;
				onBegin?.Invoke();
				// The first poll runs synchronously under pollLock, bracketed by onBegin and
				// onEnd.
				try { lock(pollLock) ok = Poll(token); }
				finally { onEnd?.Invoke(); }

				// Fail the driver once when nothing is reachable rather than staying green.
				Int32 failReported;
				// onInvalidIP fires only when the poll failed and at least one host was not
				// already reported through onError. For example, two hosts whose nameplate reads
				// both failed with an exception give a count of 2 and no extra signal. A host that
				// could not connect is never added to failedAddresses, so it does trigger the
				// signal.
				lock(pollLock) failReported = failedAddresses.Count;

				if(!ok && hosts.Count > 0 && failReported < hosts.Count)
					onInvalidIP?.Invoke();

				lock(dataLock)
					{
					// A Dispose or newer Link that ran meanwhile leaves this call without starting
					// polling. Otherwise polling starts even after a failed first poll and is told
					// of the failure at once.
					if(token != linkToken) return false;
					polling = new SOLNOTECPolling() { onConsole = onConsole, onException = onException, onTimedout = pollingUpdate, backoffMaximum = 300 };
					polling.Start(pollingSeconds);
					if(!ok) polling.Failed();
					}
				return ok;
				}
			catch(Exception ex)
				{
				onException?.Invoke("<SOLNOTECGoodWe> - Link() : ", ex);
				}
			return false;
			}

		// ------------------------------------------------------------------
		// Discovery
		// ------------------------------------------------------------------

		/// <summary>
		/// Broadcast the discovery datagram and return every device found.
		/// The socket binds port 0 - ephemeral, not 48899.
		/// </summary>
		public List<string> Search()
			{
			List<string> found = new List<string>();
			onConsole?.Invoke($"<SOLNOTECGoodWe> - Search() : Discovering on {cDiscoveryPort} for {searchSeconds}s");
			try
				{
				// Binds an ephemeral local port so that replies come back to this socket.
				using (var udp = new SOLNOTECUdp("Search", cDiscoveryPort, false, false, true, false))
					{
					udp.localPort = 0;
					udp.traceRx = false;
					udp.onConsole = onConsole;
					udp.onException = onException;
					// Replies arrive through this callback while the sending loop runs, so found
					// is only touched under its lock.
					udp.onDataBytes = (remote, bytes) =>
						{
						lock (found)
							{
							// The kit answers both ports it listens on, so each unit arrives twice.
							if (found.Contains(remote.Address.ToString())) return;
							found.Add(remote.Address.ToString());
							onConsole?.Invoke("<SOLNOTECGoodWe> - Search() : Found " + remote.ToString());
							}
						};
					udp.Start();
					// If the socket did not start, nothing is sent and the empty list is returned.
					if (!udp.IsRunning) return found;

					byte[] request = System.Text.Encoding.ASCII.GetBytes(cDiscovery);
					List<IPEndPoint> targets = SOLNOTECUdp.broadcastTargets(cDiscoveryPort, onConsole, onException);
					// The request travels twice and the timer spans both.
					for (Int32 burst = 0; burst < 2; ++burst)
						{
						foreach(IPEndPoint target in targets)
							udp.Send(request, target);
						Thread.Sleep(Math.Max(1, searchSeconds) * 500);
						}
					udp.Stop();
					}
				}
			catch(Exception ex)
				{
				onException?.Invoke("<SOLNOTECGoodWe> - Search() : ", ex);
				}
			lock (found)
				{
				onConsole?.Invoke("<SOLNOTECGoodWe> - Search() : Returning " + string.Join(",", found));
				// A copy is returned so that a late callback cannot change the caller's list.
				return new List<string>(found);
				}
			}

		/// <summary>
		/// Configured addresses first, then any discovered hosts not already listed,
		/// ordered by IPv4 so successive scans are deterministic.
		/// </summary>
		private List<string> Merge(List<string> discovered)
			{
			onConsole?.Invoke($"<SOLNOTECGoodWe> - Merge() : {discovered.Count} discovered");
			// Configured entries keep their given order. Discovered entries are compared as exact
			// strings, so the same host written with and without a port is kept twice.
			List<string> result = new List<string>(configuredAddresses);
			// OrderBy is stable, so hosts that all sort last keep the order in which their replies
			// arrived.
			foreach (string host in discovered.OrderBy(addressKey))
				{
				if (!result.Contains(host)) result.Add(host);
				}
			return result;
			}

		/// <summary>Sort key for an IPv4 host:port; an unparseable host orders last.</summary>
		private static long addressKey(string addr)
			{
			IPAddress ip;
			if (!IPAddress.TryParse(addr.Split(':')[0], out ip)) return long.MaxValue;
			byte[] o = ip.GetAddressBytes();
			if (o.Length != 4) return long.MaxValue;
			return (long) o[0] << 24 | (long) o[1] << 16 | (long) o[2] << 8 | o[3];
			}

		/// <summary>
		/// Verify an address answers as a GoodWe slave - open the port and read the
		/// nameplate block. True when verified, false when it cleanly did not answer,
		/// null when nothing answered.
		/// </summary>
		public bool? checkAddress(string host, Int32 port = 0)
			{
			onConsole?.Invoke($"<SOLNOTECGoodWe> - checkAddress() : Checking {host}:{port}");
			try
				{
				// A null or blank host gives null without opening a session.
				if(string.IsNullOrEmpty((host ?? string.Empty).Trim())) return null;
				// Uses a fixed 1500 ms read timeout. A null session means the connect failed.
				using (var modbus = New(host.Trim(), port > 0 ? port : ModbusPort, 1500))
					{
					if(modbus == null) return null;
					// 35000 is the first register of the nameplate block.
					var plate = modbus.ReadHolding(Unit, 35000, 33);
					if(plate == null)
						return modbus.lastException >= 1 && modbus.lastException <= 3 ? false : null;
					return true;
					}
				}
			catch(Exception ex)
				{
				onException?.Invoke("<SOLNOTECGoodWe> - checkAddress() : ", ex);
				}
			return null;
			}

		public void pollingUpdate()
			{
			onConsole?.Invoke("<SOLNOTECGoodWe> - pollingUpdate() : called");
			// Captured before the poll, so a Dispose and fresh Link meanwhile are noticed.
			Int32 token = linkToken;
			SOLNOTECPolling calling = polling;
			// Discovery repeats while no discovered host has been added beyond the configured
			// list, or while any inverter reports Connectable as false.
			if(searchEnabled && (pollAddresses.Count == configuredAddresses.Count || Inverters.ToList().Any(w => w.Connectable == false)))
				{
				List<string> hosts = Merge(Search());
				lock(dataLock)
					{
					if(token != linkToken) return;
					pollAddresses = hosts;
					Address = string.Join(",", hosts);
					}
				}

			Boolean ok;
			lock (pollLock) ok = Poll(token);
			// A Dispose or Link during the poll leaves the timer's success and failure state
			// untouched.
			if(token != linkToken) return;
			if (ok) calling?.Succeeded();
			else calling?.Failed();
			}

		public void Refresh()
			{
			onConsole?.Invoke("<SOLNOTECGoodWe> - Refresh() : Requesting an immediate poll");
			polling?.PollNow();
			}

		public override void Dispose()
			{
			onConsole?.Invoke("<SOLNOTECGoodWe> - Dispose() : Releasing all devices");
			try
				{
				SOLNOTECPolling previous;
				lock (dataLock)
					{
					// Bumping the token makes any poll still in progress stop at its next token
					// check.
					++linkToken;
					previous = polling;
					polling = null;
					}
				// The timer is disposed outside dataLock.
				previous?.Dispose();
				if(isLinked)
					{
					// Sensors are marked unavailable before isLinked is cleared, because
					// SetAvailable sends updates only while linked.
					foreach(GoodWeInverter w in Inverters) SetAvailable(w, false);
					}
				isLinked = false;
				}
			catch(Exception ex) { onException?.Invoke("<SOLNOTECGoodWe> - Dispose() : Releasing all devices", ex); }
			}

		// ------------------------------------------------------------------
		// Transport
		// ------------------------------------------------------------------

		/// <summary>Open a Modbus session to one address.</summary>
		private SOLNOTECModbus New(string host, Int32 port, Int32 timeoutMs)
			{
			onConsole?.Invoke($"<SOLNOTECGoodWe> - New() : Create a new SOLNOTECModbus to {host}:{port}");
			SOLNOTECModbus modbus = new SOLNOTECModbus()
				{
				onConsole = onConsole,
				onException = onException,
				timeoutMs = timeoutMs,
				connectTimeout = 5,
				gapMs = 100,
				retries = 2,
				};
			bool connected = (port == cPort) ? modbus.ConnectUdp(host, port) : modbus.Connect(host, port);
			// A failed session is disposed here and null is returned; every caller treats null as
			// unreachable.
			if(!connected)
				{
				onConsole?.Invoke($"<SOLNOTECGoodWe> - New() : Couldn't connect to {host}:{port} - {modbus.lastError}");
				modbus.Dispose();
				return null;
				}
			return modbus;
			}

		/// <summary>One read cycle over every polled address.</summary>
		private bool Poll(Int32 token)
			{
			onConsole?.Invoke($"<SOLNOTECGoodWe> - Poll() : Update all sensors, Link = {token}, Linked = {isLinked}");
			if(token != linkToken) return false;
			var inverters = new List<SOLNOTECBaseDevice>();

			Boolean linked = false;
			// An inverter that has several addresses is read only once per cycle: a later address
			// that maps to an inverter already read is skipped.
			var talking = new HashSet<GoodWeInverter>();
			List<string> addresses;
			lock (dataLock) addresses = pollAddresses.ToList();

			foreach(string address in addresses)
				{
				if(token != linkToken) return false;

				GoodWeInverter info = Inverters.FirstOrDefault(w => w.hasAddress(address));
				if(info != null && talking.Contains(info)) continue;

				if(Read(address, ref info, inverters))
					{
					if(talking.Add(info))
						{
						linked = true;
						info.failures = 0;
						}
					}
				else if(info != null && ++info.failures == 3)
					{
					SetAvailable(info, false);
					}
				}

			// One answering inverter is enough for the cycle to count as a success.
			if(token != linkToken || !linked) return false;

			lock (dataLock)
				{
				if(token != linkToken) return false;
				if(!isLinked)
					{
					isLinked = true;
					isOnline = true;
					onConsole?.Invoke($"<SOLNOTECGoodWe> - Poll() : Linked to {Inverters.Count} inverter(s)");
					}
				}

			// New sensors are those whose IDs have not been published yet, with duplicates of an
			// ID reduced to the first. Their IDs are recorded before the token check.
			List<GoodWeSensor> newSensors = allSensors().Where(s => !publishedIds.Contains(s.ID)).GroupBy(s => s.ID).Select(g => g.First()).ToList();
			foreach(GoodWeSensor s in newSensors) publishedIds.Add(s.ID);
			if(token != linkToken) return false;
			foreach(GoodWeSensor s in newSensors) onAdd?.Invoke(s);
			// Devices collected by update get onUpdate once each. Sensors just announced through
			// onAdd are excluded.
			foreach(SOLNOTECBaseDevice device in inverters.Distinct().Where(d => !newSensors.Contains(d as GoodWeSensor))) onUpdate?.Invoke(device);

			onStatus?.Invoke(this);
			return true;
			}

		/// <summary>
		/// Read one inverter. A clean answer creates or refreshes it; a transport
		/// fault returns false so the cycle counts it as unreachable.
		/// </summary>
		private bool Read(string address, ref GoodWeInverter info, List<SOLNOTECBaseDevice> inverters)
			{
			onConsole?.Invoke("<SOLNOTECGoodWe> - Read() : " + address);
			using (SOLNOTECModbus modbus = New(address, ModbusPort, Math.Max(1, timeoutSeconds) * 1000))
				{
				if(modbus == null) return false;
				try
					{
					// Only an address with no known inverter needs the nameplate. The sensors of
					// known inverters are refreshed from the live block alone.
					if(info == null)
						{
						var plate = modbus.ReadHolding(Unit, 35000, 33);
						if(plate == null)
							{
							// A nameplate failure carrying a lastException is reported through
							// onError once per address; a later successful read removes the
							// address so that a new failure is reported again.
							if(modbus.lastException != 0 && failedAddresses.Add(address))
								onError?.Invoke($"<SOLNOTECGoodWe> - {address} : Failed to read nameplate from port {ModbusPort}: {modbus.lastError}");
							return false;
							}
						failedAddresses.Remove(address);
						string serial = SOLNOTECModbus.text(plate, 3, 8);

						// A known serial only adds this address to its existing inverter, so a
						// unit reachable at two addresses is not duplicated.
						info = Inverters.FirstOrDefault(w => w.SerialNumber == serial);
						// One serial per physical machine: another address of the same unit is added to it.
						if(info != null) info.addAddress(address);
						else info = Create(address, plate);
						}

					// Live registers at holding address 35100
					var live = modbus.ReadHolding(Unit, 35100, 125);
					if(live == null)
						{
						onConsole?.Invoke("<SOLNOTECGoodWe> - Read() : Inverter " + address + " didn't respond, " + modbus.lastError);
						return false;
						}

					// The battery block is only read when the live block reports a battery,
					// and a refusal is remembered.
					ushort[] block = null;
					// Index 84 of the live block, register 35184, gates the 24-register battery
					// read at 37000. Once hasBattery is false, the battery block is no longer
					// read.
					if(live[84] != 0 && info.hasBattery != false)
						{
						block = modbus.ReadHolding(Unit, 37000, 24);
						// A refused battery read fixes Battery to false only while it is still
						// unknown.
						if(block == null && modbus.lastException != 0 && info.Battery == null)
							info.hasBattery = false;
						}

					info.Deliver(live, block, inverters, onConsole);
					return true;
					}
				catch(Exception ex)
					{
					onException?.Invoke("<SOLNOTECGoodWe> - Read() : " + address, ex);
					return false;
					}
				finally
					{
					// Runs on both success and failure, before using disposes the session.
					modbus.Disconnect();
					}
				}
			}

		private GoodWeInverter Create(string address, ushort[] plate)
			{
			onConsole?.Invoke("<SOLNOTECGoodWe> - Create() : Create inverter on " + address);

			string serial = SOLNOTECModbus.text(plate, 3, 8);
			// Without a serial, the name falls back to the address with dots replaced by
			// underscores.
			string name = string.IsNullOrEmpty(serial) ? address.Replace('.', '_') : serial;
			GoodWeInverter info = new GoodWeInverter(this, address, "GoodWe " + name){ onConsole = onConsole };
			info.SerialNumber = serial;
			info.Model = SOLNOTECModbus.text(plate, 11, 5);
			info.FirmwareVersion = SOLNOTECModbus.text(plate, 21, 6);
			info.setProtocol(plate[1]); // Protocol version
			foreach(var embedded in info.Sensors) embedded.onConsole = onConsole;

			lock (dataLock) Inverters.Add(info);

			{
				// Two machines means two plants, numbered by instance.
				int plants = Inverters.Count;
				// Plant numbers are assigned only when a second inverter appears: the first
				// becomes plant 1 and each later one gets its count, for example 2 and then 3. A
				// lone inverter keeps no plant number.
				if(plants == 2) Inverters[0].SetIndex(1);
				if (plants > 1) info.SetIndex(plants);

				// The driver's own model, serial and firmware come from the first inverter only.
				if(Inverters.Count == 1)
					{ Model = info.Model; SerialNumber = serial; FirmwareVersion = info.FirmwareVersion; }

				onConsole?.Invoke($"<SOLNOTECGoodWe> - Create() : Created {address}, model = {info.Model}, serial = {serial}, rated = {info.RatedPower} W, firmware = {info.FirmwareVersion}");
				return info;
				}
			}

		/// <summary>Every sensor of every inverter.</summary>
		private IEnumerable<GoodWeSensor> allSensors()
			{
			// Takes a snapshot of the inverter list; the sensors are yielded lazily as the caller
			// enumerates.
			foreach(GoodWeInverter w in Inverters.ToList())
				{
				foreach(GoodWeSensor s in w.Sensors) yield return s;
				}
			}

		private void SetAvailable(GoodWeInverter info, bool isAvailable)
			{
			onConsole?.Invoke($"<SOLNOTECGoodWe> - SetAvailable() : {info.Address}, Available = {isAvailable}");
			foreach(GoodWeSensor s in info.Sensors.ToList())
				{
				// Only sensors whose state actually changes are touched, and they are reported
				// only while the driver is linked.
				if(s.isAvailable != isAvailable)
					{
					s.isAvailable = isAvailable;
					if(isLinked) onUpdate?.Invoke(s);
					}
				}
			}
		}

	}
