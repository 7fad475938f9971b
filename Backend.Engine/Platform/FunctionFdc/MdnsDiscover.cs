/*
 * Finds devices on the local network over multicast DNS and publishes them as JSON on an MQTT
 * broker. RunAsync prunes the shared static registry, browses for the "_function._tcp" service
 * type, and resolves each announced instance through ResolveInstanceAsync (SRV and TXT first, then
 * A and AAAA). It passes the addresses of instances whose name contains "function" to
 * DeviceHandshake.RunCheckDetails. After a ten-second window it publishes every registered device.
 * DeviceRegistry.AddOrUpdate publishes through the static broker field, so RunAsync must have
 * stored the broker before any device is added.
 */
using Makaretu.Dns;
using MQTTnet.Server;
using Shared.Database;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace Backend.Engine.Platform.FunctionFdc{
    public static class MdnsDiscover
    {
        /// <summary>
        /// Snapshot of one discovered device. The constructor stamps LastSeen with local time,
        /// which RemoveOld later compares against; Ip and id are set separately.
        /// </summary>
        public sealed class DiscoverDeviceInfo
        {
            public int id { get; set; }
            public string Ip { get; set; } = "";
            public string Name { get; set; } = "";
            public string Location { get; set; } = "";
            public string Serial { get; set; } = "";

            public DateTime LastReset { get; set; }
            public DateTime LastSeen { get; set; }

            public DiscoverDeviceInfo(string _name, string _Location, string _Serial)
            {
                LastSeen = DateTime.Now;
                Name = _name;
                Location = _Location;
                Serial = _Serial;
            }
        }

        /// <summary>
        /// Keeps at most one device per Serial, matched case-insensitively, so "ab1" and "AB1"
        /// share one entry.
        /// </summary>
        public sealed class DeviceRegistry
        {
            private readonly Dictionary<string, DiscoverDeviceInfo> _devices =
                new(StringComparer.OrdinalIgnoreCase);

            public IReadOnlyCollection<DiscoverDeviceInfo> Devices => _devices.Values;

            /// <summary>
            /// Replaces any entry with the same Serial, so the newest instance wins. It then
            /// publishes ip, name, serial and location as JSON to a topic that ends in the serial
            /// with no separator: serial "X7" gives "App/Control/DiscoverResult/ResultX7".
            /// </summary>
            public bool AddOrUpdate(DiscoverDeviceInfo device)
            {
                var existed = _devices.ContainsKey(device.Serial);
                _devices[device.Serial] = device;

                serb.InjectApplicationMessage(
                    $"App/Control/DiscoverResult/Result{device.Serial}",
                    JsonSerializer.Serialize(new { ip = device.Ip, name = device.Name, serial = device.Serial, location = device.Location }));

                return true;
            }

            /// <summary>
            /// Remove an element older then argument parameters.
            /// </summary>
            public int RemoveOld(
                TimeSpan? maxAge = null)
            {
                // The default cutoff is 10 minutes, and an entry is removed only when it is
                // strictly older: a device last seen 12 minutes ago goes, one seen exactly 10
                // minutes ago stays.
                TimeSpan age = maxAge ?? TimeSpan.FromMinutes(10);
                var now = DateTime.Now;

                // Keys are collected into a list first because removing from a Dictionary while
                // enumerating it throws.
                var ip = _devices
                    .Where(kv => now - kv.Value.LastSeen > age)
                    .Select(kv => kv.Key)
                    .ToList();

                foreach (var k in ip)
                    _devices.Remove(k);

                return ip.Count;
            }

            /// <summary>
            /// Remove elements that are already in the backend.
            /// </summary>
            public int RemoveExisting(IEnumerable<(string User, string Ip)> connectedClients)
            {
                // Matching uses each device's Ip, not its serial key, so one connected client
                // removes every registered device that reports that Ip.
                var ipSet = new HashSet<string>(
                    connectedClients.Select(c => c.Ip),
                    StringComparer.OrdinalIgnoreCase);

                var toRemove = _devices
                    .Where(kv => ipSet.Contains(kv.Value.Ip))
                    .Select(kv => kv.Key)
                    .ToList();

                foreach (var k in toRemove)
                    _devices.Remove(k);

                return toRemove.Count;
            }


        }
        /// <summary>
        /// Broker used by DeviceRegistry.AddOrUpdate; it is null until RunAsync assigns it.
        /// </summary>
        private static MqttServer serb;
        /// <summary>
        /// Shared across runs, so devices found earlier stay until RemoveOld or RemoveExisting
        /// drops them.
        /// </summary>
        public static DeviceRegistry devices = new DeviceRegistry();
        public static async Task RunAsync(
        CancellationToken ct,
        AppDb _db,
        MqttServer _mqtt
        )
        {
            serb = _mqtt;

            Console.WriteLine(" Discover Task started");
            using var mdns = new MulticastService();
            using var sd = new ServiceDiscovery(mdns);

            // bort med gamla
            devices.RemoveOld();
            mdns.Start();
            // Devices whose Ip already belongs to a client the database reports as connected are
            // dropped before the new browse.
            var ConnectedClients = _db.GetConnectedClients();
            devices.RemoveExisting(ConnectedClients);
            Console.WriteLine("We got our clients as well, I think");

            // Runs once per announced instance. An async lambda on an event behaves as async void,
            // so its exceptions have to be caught inside it, which the try/catch does.
            sd.ServiceInstanceDiscovered += async (s, e) =>
            {
                Console.WriteLine($"Discovered instance: {e.ServiceInstanceName}");

                try
                {
                    // Waits on ct plus its own ten-second cap; null means no SRV record came back.
                    var resolved = await ResolveInstanceAsync(mdns, e.ServiceInstanceName, ct);
                    if (resolved is null)
                    {
                        Console.WriteLine($"  Could not resolve {e.ServiceInstanceName}");
                        return;
                    }

                    Console.WriteLine($"Resolved: {e.ServiceInstanceName}");
                    Console.WriteLine($"  Host: {resolved.Hostname}");
                    Console.WriteLine($"  Port: {resolved.Port}");
                    Console.WriteLine("  IPs : " + string.Join(", ", resolved.Addresses.Select(a => a.ToString())));

                    // Case-sensitive substring test on the full instance name. Any other instance
                    // is only logged, along with its TXT entries.
                    if (e.ServiceInstanceName.ToString().Contains("function"))
                    {
                        foreach (var ipaddress in resolved.Addresses)
                        {
                            Console.WriteLine("We found an IP: " + ipaddress.ToString());
                            Console.WriteLine("This is NOT connected to MQTT. XD");
                            // Each resolved address, whether IPv4 or IPv6, is handed over
                            // separately.
                            DeviceHandshake.RunCheckDetails(ipaddress.ToString());

                        }
                    }
                    else
                        Console.WriteLine("We got reply, but not from FC");


                    foreach (var kv in resolved.Txt)
                        Console.WriteLine($"  TXT : {kv.Key}={kv.Value}");


                }
                // We get these Exceptions. IDK why.
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Failures, including a repeated TXT key, are only logged, and other instances
                    // keep being handled.
                    Console.WriteLine("  Resolve error: " + ex.Message);
                }
            };

            const string serviceType = "_function._tcp";
            // Sends the browse query; replies arrive through the handler above while the delay
            // below runs.
            sd.QueryServiceInstances(serviceType);

            // Discover for 10 seconds, this might take time
            await Task.Delay(TimeSpan.FromSeconds(10), ct);


            // Some sort of broadcasting that we have done our method
            foreach (DiscoverDeviceInfo dev in devices.Devices)
            {
                // Reached only when the ten-second delay completes. Cancelling ct makes Task.Delay
                // throw, which ends RunAsync before anything is published.
                Console.WriteLine("Printen");
                // Publishes every device in the registry, including ones kept from earlier runs,
                // using the same topic and payload shape as AddOrUpdate.
                _mqtt.InjectApplicationMessage(
                   $"App/Control/DiscoverResult/Result" + dev.Serial,
                   JsonSerializer.Serialize(new { ip = dev.Ip, name = dev.Name, serial = dev.Serial, location = dev.Location }));

            }
        }

        /// <summary>
        /// Result of one resolution: the SRV target host and port, the distinct addresses of that
        /// host, and the TXT key/value pairs.
        /// </summary>
        private sealed record ResolvedInstance(
        DomainName Hostname,
        ushort Port,
        IPAddress[] Addresses,
        Dictionary<string, string> Txt);

        private static async Task<ResolvedInstance?> ResolveInstanceAsync(
      MulticastService mdns,
      DomainName instanceName,
      CancellationToken ct)
        {
            // A device that never answers ends the resolve after a while instead of never
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            // Reassigning ct makes both ResolveAsync calls below honour the ten-second cap as well
            // as the caller's token.
            ct = timeout.Token;

            // 1) Ask for SRV + TXT for the instance name
            // Answers or AdditionalRecords can contain SRV/TXT depending on responder behavior.
            var req = new Makaretu.Dns.Message
            {
                Questions =
        {
            new Question { Name = instanceName, Type = DnsType.SRV,  Class = DnsClass.IN },
            new Question { Name = instanceName, Type = DnsType.TXT, Class = DnsClass.IN },
        }
            };

            var resp = await mdns.ResolveAsync(req, ct);

            // Responders may put the SRV record in either section, so Answers is checked before
            // AdditionalRecords; only the first record found is used.
            var srv = resp.Answers.OfType<SRVRecord>().FirstOrDefault()
                      ?? resp.AdditionalRecords.OfType<SRVRecord>().FirstOrDefault();

            if (srv is null)
                return null;

            var host = srv.Target;
            var port = srv.Port;

            // 2) TXT -> dictionary (supports typical "key=value" strings)
            var txt = resp.Answers.OfType<TXTRecord>().FirstOrDefault()
               ?? resp.AdditionalRecords.OfType<TXTRecord>().FirstOrDefault();

            // Each TXT string is split on newlines, then on the first '='. "loc=a=b" gives key
            // "loc" and value "a=b", and parts without '=' are dropped. A repeated key, compared
            // case-insensitively, makes ToDictionary throw. Without a TXT record the map is empty.
            var txtMap =
                txt?.Strings
                  ?.SelectMany(s => (s).Split('\n'))
                  .Select(part => part.Split('=', 2))
                  .Where(x => x.Length == 2)
                  .ToDictionary(x => x[0], x => x[1], StringComparer.OrdinalIgnoreCase)
                 ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);


            // 3) Resolve A/AAAA for host
            var ar = new Makaretu.Dns.Message
            {
                Questions =
        {
            new Question { Name = host, Type = DnsType.A,    Class = DnsClass.IN },
            new Question { Name = host, Type = DnsType.AAAA, Class = DnsClass.IN },
        }
            };

            // Second query, aimed at the SRV target host; the SRV port is kept unchanged.
            var ar_resp = await mdns.ResolveAsync(ar, ct);

            // Merges addresses from both sections and both record types and removes duplicates;
            // the array is empty if no address records came back.
            var addrs =
                ar_resp.Answers.OfType<ARecord>().Select(a => a.Address)
                .Concat(ar_resp.Answers.OfType<AAAARecord>().Select(a => a.Address))
                .Concat(ar_resp.AdditionalRecords.OfType<ARecord>().Select(a => a.Address))
                .Concat(ar_resp.AdditionalRecords.OfType<AAAARecord>().Select(a => a.Address))
                .Distinct()
                .ToArray();

            return new ResolvedInstance(host, port, addrs, txtMap);
        }

    }

   
}
