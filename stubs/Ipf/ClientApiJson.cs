// STAND-IN: this is not the platform framework runtime (IPF) nor its client API. It is a small
// stand-in with the members that the hardware services (BravaRexHardwareServices' IpfService) call, so that they run
// where the framework is not installed. It answers from a JSON description of one simulated
// platform (platform.json beside this assembly, or the file named by PlatformFile), keeps the
// values that are set on it, and answers mailbox and memory commands: a mailbox write stores its
// data for the matching read command, and an SPD profile write is read back. The per-core
// thermal provider answers from the Platform.CPU.Thermal.CoreTemperature node.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Ipf
{
    public class ClientApiJson
    {
        private const uint UnrecognizedCommand = 0x1F;

        private readonly JObject platform;
        private readonly Dictionary<string, uint> registers = new Dictionary<string, uint>();
        private readonly List<string> errors = new List<string>();

        /// <summary>
        /// The platform description each new client reads; by default platform.json in the folder
        /// this assembly was loaded from (CodeBase, since test runners load a shadow copy).
        /// </summary>
        public static string PlatformFile { get; set; } =
            Path.Combine(Path.GetDirectoryName(new Uri(typeof(ClientApiJson).Assembly.CodeBase).LocalPath), "platform.json");

        public ClientApiJson(JObject config)
        {
            platform = JObject.Parse(File.ReadAllText(PlatformFile));
        }

        public JObject GetProperties(string path)
        {
            return (JObject)platform["properties"].DeepClone();
        }

        public JToken GetNode(string path)
        {
            return Find(path).DeepClone();
        }

        public JToken GetValue(string path)
        {
            JToken node = Find(path);
            return node is JValue ? node.DeepClone() : throw Fail(2, "Not a value: " + path);
        }

        public void SetValue(string path, long value) { Set(path, new JValue(value)); }
        public void SetValue(string path, ulong value) { Set(path, new JValue(value)); }
        public void SetValue(string path, bool value) { Set(path, new JValue(value)); }
        public void SetValue(string path, double value) { Set(path, new JValue(value)); }
        public void SetValue(string path, string value) { Set(path, new JValue(value)); }

        public JObject ExecuteCommand(string path, JObject args)
        {
            JProperty command = args.Properties().First();
            JObject body = command.Value as JObject;
            JObject answer;
            switch (path + "/" + command.Name)
            {
                case "Framework.GetLastError/GetLastError":
                    return new JObject { ["ExceptionList"] = new JArray(errors.Cast<object>().ToArray()) };
                case "Platform.SOC.Overclocking/MailboxAction":
                    answer = Mailbox(body);
                    break;
                case "Platform.SOC.Overclocking/GetMemoryModuleInformation":
                    answer = new JObject(((JObject)platform["memory"]).Properties().Where(p => p.Name != "slots"));
                    answer["return_code"] = 0;
                    break;
                case "Platform.SOC.Overclocking/ReadSpdBytes":
                    answer = ReadSpd((int)body["slot"], (int)body["start_byte"], (int)body["read_count"]);
                    break;
                case "Platform.CPU.Thermal/GetCoresTemperature":
                    answer = PerCore(body, "Platform.CPU.Thermal.CoreTemperature");
                    break;
                case "Platform.SOC.Overclocking/SetXmpProfile":
                    answer = WriteXmp((int)body["slot"], (int)body["profile"], body["profile_bytes"].Select(b => (byte)b).ToArray());
                    break;
                default:
                    throw Fail(3, "Unsupported command " + command.Name + " on " + path);
            }

            return new JObject { [command.Name] = answer };
        }

        private JToken Find(string path)
        {
            JToken node = platform["nodes"];
            foreach (string name in path.Split('.'))
            {
                node = node?[name];
            }

            return node ?? throw Fail(1, "Unknown path: " + path);
        }

        private void Set(string path, JValue value)
        {
            Find(path).Replace(value);
        }

        private IpfException Fail(int error, string message)
        {
            errors.Add(message);
            return new IpfException(error, message);
        }

        /// <summary>
        /// A write command (a key of mailbox.writes) stores its data under its read command, for
        /// the package (group 0, mask 0, which also sets every core) or for the masked cores; a
        /// read answers what was stored, else mailbox.values, else 0. A package command answers
        /// in one entry, a masked one in one entry per core. Any other command completes with
        /// UnrecognizedCommand.
        /// </summary>
        private JObject Mailbox(JObject action)
        {
            JToken description = platform["mailbox"];
            string cmd = Hex((uint)action["cmd"]);
            string readCmd = (string)description["writes"][cmd];
            string register = (readCmd ?? cmd) + ":" + action["param1"] + ":" + action["param2"];
            bool known = readCmd != null || description["writes"].Values().Any(v => (string)v == cmd)
                || ((JObject)description["values"]).Properties().Any(p => p.Name.StartsWith(cmd + ":"));
            int cores = (int)Find("Platform.SOC.Info.CoreCount");
            bool perCore = action["ocmb_affinity_data"].Any(e => (ulong)e["affinity_mask"] != 0);
            uint[] data = new uint[perCore ? cores : 1];

            foreach (JToken entry in action["ocmb_affinity_data"])
            {
                ulong mask = (ulong)entry["affinity_mask"];
                IEnumerable<int> targets = mask != 0
                    ? Enumerable.Range(0, 64).Where(bit => ((mask >> bit) & 1) == 1).Select(bit => 64 * (int)entry["group"] + bit).Where(core => core < cores)
                    : Enumerable.Range(-1, readCmd != null ? cores + 1 : 1);
                foreach (int core in targets.Where(core => known))
                {
                    string key = register + ":" + core;
                    if (readCmd != null)
                    {
                        registers[key] = (uint)entry["data"];
                    }
                    else
                    {
                        data[Math.Max(core, 0)] = registers.TryGetValue(key, out uint value) ? value : (uint?)description["values"][register] ?? 0;
                    }
                }
            }

            return new JObject
            {
                ["success"] = true,
                ["return_code"] = 0,
                ["response"] = new JArray(data.Select(d => new JObject { ["data"] = d, ["completion_code"] = known ? 0 : UnrecognizedCommand }))
            };
        }

        /// <summary>
        /// A per-core provider's answer: the node's value for each core the affinity masks select
        /// (a zero mask selects every core), in core order.
        /// </summary>
        private JObject PerCore(JObject request, string node)
        {
            int cores = (int)Find("Platform.SOC.Info.CoreCount");
            JToken values = Find(node);
            IEnumerable<int> selected = request["AffinityData"].SelectMany(e => (ulong)e["AffinityMask"] == 0
                ? Enumerable.Range(0, cores)
                : Enumerable.Range(0, 64).Where(bit => (((ulong)e["AffinityMask"] >> bit) & 1) == 1).Select(bit => 64 * (int)e["Group"] + bit));
            return new JObject
            {
                ["Success"] = true,
                ["Values"] = new JArray(selected.Where(core => core < cores).Distinct().OrderBy(core => core).Select(core => values[core.ToString()]).Cast<object>().ToArray())
            };
        }

        private byte[] Spd(int slot)
        {
            JObject runs = (JObject)platform["memory"]["slots"][slot.ToString()];
            if (runs == null)
            {
                return null;
            }

            if (runs["bytes"] == null)
            {
                byte[] bytes = new byte[1024];
                foreach (JProperty run in runs.Properties())
                {
                    string[] hex = ((string)run.Value).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < hex.Length; i++)
                    {
                        bytes[int.Parse(run.Name) + i] = Convert.ToByte(hex[i], 16);
                    }
                }

                runs.RemoveAll();
                runs["bytes"] = bytes;
            }

            return (byte[])runs["bytes"];
        }

        private JObject ReadSpd(int slot, int start, int count)
        {
            byte[] bytes = Spd(slot);
            bool ok = bytes != null && start >= 0 && count >= 0 && start + count <= bytes.Length;
            return new JObject
            {
                ["return_code"] = ok ? 0 : 1,
                ["values"] = new JArray(ok ? bytes.Skip(start).Take(count).Select(b => (object)b).ToArray() : new object[0])
            };
        }

        /// <summary>
        /// Profile 0 and 1 here are the module's editable XMP profiles, at SPD bytes 896 and 960.
        /// </summary>
        private JObject WriteXmp(int slot, int profile, byte[] profileBytes)
        {
            byte[] bytes = Spd(slot);
            bool ok = bytes != null && (bool)platform["memory"]["can_edit"] && profile >= 0 && profile < 2 && profileBytes.Length == 64;
            if (ok)
            {
                Array.Copy(profileBytes, 0, bytes, 896 + 64 * profile, 64);
            }

            return new JObject { ["return_code"] = ok ? 0 : 1 };
        }

        private static string Hex(uint value)
        {
            return "0x" + value.ToString("X2");
        }
    }

    /// <summary>
    /// A failed framework call; error is the framework's error code.
    /// </summary>
    public class IpfException : Exception
    {
        public readonly int error;

        public IpfException(int error, string message) : base(message)
        {
            this.error = error;
        }
    }
}
