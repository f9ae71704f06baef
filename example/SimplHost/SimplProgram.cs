/*
 * Plays the SIMPL+ program's part around the driver. The constructor builds one PeldevioDriver
 * and, for each panel, a ControlPointModule, an AirableModule and a TidalModule, all kept by name
 * in Targets. It then hooks every public event of every target by reflection, so each raise
 * becomes one call of the output delegate. Start sets the panel locks, logging, registration and
 * source images, runs each module's Register on a background thread, calls AwaitModuleRegistration
 * and then runs Initialize on another thread. Execute resolves typed lines against the same
 * Targets table, either setting a writable property or invoking the first method overload whose
 * parameters the words convert to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using PeldevioDriverSIMPLSharp;
using PeldevioDriverSIMPLSharp.ServiceModules;

namespace SimplHost
{
    /// <summary>
    /// Does the SIMPL+ program's part: creates the driver and each panel's modules, subscribes to
    /// every event they raise, starts them in the program's order and calls their members.
    /// </summary>
    public class SimplProgram
    {
        readonly Action<string, string> output;

        public PeldevioDriver Driver { get; private set; }
        /// <summary>
        /// Keys are "driver", each panel name, and that name with ".airable" and ".tidal" added. A
        /// panel named twice keeps a single set of modules here but appears twice in Panels, so
        /// Start registers that set twice.
        /// </summary>
        public Dictionary<string, object> Targets { get; } = new Dictionary<string, object>();
        public List<string> Panels { get; } = new List<string>();

        /// <summary>
        /// output gets each event as its name ("cp1.HeaderStatus", "driver.RoomName[2]") and value.
        /// </summary>
        public SimplProgram(IEnumerable<string> panels, Action<string, string> output)
        {
            this.output = output;
            Driver = new PeldevioDriver();
            Targets["driver"] = Driver;
            foreach (string panel in panels)
            {
                Panels.Add(panel);
                Targets[panel] = new ControlPointModule();
                Targets[panel + ".airable"] = new AirableModule();
                Targets[panel + ".tidal"] = new TidalModule();
            }
            // Subscribing after the loop hooks each key exactly once, the driver included, even
            // when a panel name repeats.
            foreach (var target in Targets)
                Subscribe(target.Key, target.Value);
        }

        void Subscribe(string name, object target)
        {
            // SubscribeEvent is generic in the args type, so it is closed over each event's
            // argument type by reflection before it is invoked.
            MethodInfo subscribe = typeof(SimplProgram).GetMethod(nameof(SubscribeEvent), BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (EventInfo e in target.GetType().GetEvents())
            {
                // Takes the first generic argument of the handler type, so each event is expected
                // to be declared as EventHandler<T>; a non-generic handler type gives an empty
                // array, and this index throws.
                Type args = e.EventHandlerType.GetGenericArguments()[0];
                subscribe.MakeGenericMethod(args).Invoke(this, new object[] { name, target, e });
            }
        }

        void SubscribeEvent<TArgs>(string name, object target, EventInfo e)
        {
            // The lambda captures name and e, so the reported name joins the target's key to the
            // event's name, for example "cp1.HeaderStatus". The sender is not used.
            EventHandler<TArgs> handler = (sender, args) => Report(name + "." + e.Name, args);
            e.AddEventHandler(target, handler);
        }

        /// <summary>
        /// The value is the args' val field, or its first field where it has none (registered,
        /// linked); array events add their index, already 1-based.
        /// </summary>
        void Report(string eventName, object args)
        {
            // Only public fields are read; properties of the args object are not looked at.
            FieldInfo[] fields = args.GetType().GetFields();
            FieldInfo index = fields.FirstOrDefault(f => f.Name == "index");
            // When the args have no val field, the first field other than index is taken. If index
            // is the only field, First throws inside the event raise.
            FieldInfo value = fields.FirstOrDefault(f => f.Name == "val") ?? fields.First(f => f.Name != "index");
            string name = index != null ? eventName + "[" + index.GetValue(args) + "]" : eventName;
            // Convert.ToString turns a null value into an empty string.
            output(name, Convert.ToString(value.GetValue(args)));
        }

        /// <summary>
        /// The program's start: device locks, logging, registration, images, module registration
        /// on their own threads, the wait for it, then Initialize on its own thread.
        /// </summary>
        public void Start(bool logging, string ip, string port)
        {
            foreach (string panel in Panels)
                ((ControlPointModule)Targets[panel]).DeviceLock = "none";

            Driver.SetLogging(logging ? 1 : 0);
            Driver.Register();
            Driver.SetSourceImageURIs("http://art.example/source-default.png", "http://art.example/source-analog.png",
                "http://art.example/source-spdif.png", "http://art.example/source-toslink.png", "http://art.example/source-hdmi.png");

            foreach (string panel in Panels)
            {
                foreach (string target in new[] { panel, panel + ".airable", panel + ".tidal" })
                {
                    var module = (PeldevioDriverSIMPLSharp.ServiceModules.Module)Targets[target];
                    // panel and module are declared inside the loops, so each lambda keeps its own
                    // pair. All modules of all panels register at the same time, and any exception
                    // is reported through output as "error" instead of ending the thread.
                    new Thread(() => Run(() => module.Register(panel))) { IsBackground = true }.Start();
                }
            }

            // Called on the starting thread after all module threads are launched, so Initialize
            // cannot start before this call returns.
            Driver.AwaitModuleRegistration();
            // Start returns without waiting for Initialize; its failures arrive later as "error"
            // reports.
            new Thread(() => Run(() => Driver.Initialize(ip, port, 20, 10))) { IsBackground = true }.Start();
        }

        void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Only the message is reported; the exception type and stack are dropped.
                output("error", e.Message);
            }
        }

        /// <summary>
        /// Runs one typed command, "target Member [args...]"; returns an error text, or null.
        /// </summary>
        public string Execute(string line)
        {
            // Splits on whitespace into at most three words, so everything after the member name
            // stays in one string: "cp1 Member a b" gives target "cp1", member "Member" and rest
            // "a b".
            string[] words = line.Trim().Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return null;
            object target;
            if (!Targets.TryGetValue(words[0], out target))
                return "unknown target '" + words[0] + "'";
            if (words.Length < 2)
                return "no member given for " + words[0];
            string rest = words.Length > 2 ? words[2] : "";

            PropertyInfo property = target.GetType().GetProperty(words[1]);
            // A writable property wins over any method of the same name, and the whole rest is
            // converted to its type. For example, "cp1 DeviceLock none" sets DeviceLock to "none".
            if (property != null && property.CanWrite)
            {
                try
                {
                    // Convert.ChangeType uses the current culture and cannot turn a string into an
                    // enum or a nullable type, so those cases land in the error below.
                    property.SetValue(target, Convert.ChangeType(rest, property.PropertyType));
                    return null;
                }
                catch (Exception e)
                {
                    return "cannot set " + words[1] + ": " + e.Message;
                }
            }

            // Every public overload with this name, instance or static, is a candidate; they are
            // tried in the order reflection returns them.
            List<MethodInfo> methods = target.GetType().GetMethods().Where(m => m.Name == words[1]).ToList();
            if (methods.Count == 0)
                return "unknown member '" + words[1] + "' of " + words[0];

            foreach (MethodInfo method in methods)
            {
                ParameterInfo[] parameters = method.GetParameters();
                // A lone string parameter takes the whole rest, spaces included. Otherwise rest is
                // split on whitespace with one word per parameter, so "driver Member 3 5" fits two
                // int parameters and an empty rest fits a method without parameters.
                string[] args = parameters.Length == 1 && parameters[0].ParameterType == typeof(string)
                    ? new[] { rest }
                    : rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // A word-count mismatch, or a word that fails to convert, moves on to the next
                // overload instead of reporting an error.
                if (args.Length != parameters.Length)
                    continue;

                object[] values = new object[args.Length];
                try
                {
                    for (int i = 0; i < args.Length; i++)
                        values[i] = Convert.ChangeType(args[i], parameters[i].ParameterType);
                }
                catch (Exception)
                {
                    continue;
                }

                // The first overload whose words convert is the one run, even if it then throws;
                // only exceptions raised inside that method are caught here.
                try
                {
                    method.Invoke(target, values);
                }
                catch (TargetInvocationException e)
                {
                    return words[0] + "." + words[1] + " failed: " + e.InnerException.Message;
                }
                return null;
            }
            return "arguments do not fit " + words[0] + "." + words[1];
        }
    }
}
