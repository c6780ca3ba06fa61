using System;
using System.Linq;
using BluOs;

namespace Example
{
    /// <summary>
    /// The host's part, as the SIMPL+ module does it on a processor: creates the device, binds
    /// every join to a printed line, starts polling, and turns typed commands into the calls that
    /// panel buttons make.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var device = new BluOsDevice();
            device.SymbolName = "Example";
            device.DeviceAddress = args.Length > 0 ? args[0] : "http://127.0.0.1:11000";
            Bind(device, Console.WriteLine);
            device.StartPolling();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Run(device, line.Trim().Split(' ', 2));
            }
            device.StopPolling();
        }

        /// <summary>
        /// Binds every delegate property to one line, `Name: value`, or `Name[join]: value` for
        /// the join delegates.
        /// </summary>
        public static void Bind(BluOsDevice device, Action<string> print)
        {
            foreach (var property in typeof(BluOsDevice).GetProperties().Where(p => typeof(Delegate).IsAssignableFrom(p.PropertyType)))
            {
                var name = property.Name;
                object join = property.PropertyType.Name switch
                {
                    nameof(BluOsDevice.AnalogSignalDelegate) => new BluOsDevice.AnalogSignalDelegate(value => print(name + ": " + value)),
                    nameof(BluOsDevice.DigitalSignalDelegate) => new BluOsDevice.DigitalSignalDelegate(value => print(name + ": " + value)),
                    nameof(BluOsDevice.SerialSignalDelegate) => new BluOsDevice.SerialSignalDelegate(text => print(name + ": " + text)),
                    nameof(BluOsDevice.AnalogJoinDelegate) => new BluOsDevice.AnalogJoinDelegate((i, value) => print(name + "[" + i + "]: " + value)),
                    nameof(BluOsDevice.DigitalJoinDelegate) => new BluOsDevice.DigitalJoinDelegate((i, value) => print(name + "[" + i + "]: " + value)),
                    _ => new BluOsDevice.SerialJoinDelegate((i, text) => print(name + "[" + i + "]: " + text))
                };
                property.SetValue(device, join);
            }
        }

        /// <summary>
        /// `SearchText text`, `DebugOn 1`, or a public method's name with its number if it takes one.
        /// </summary>
        private static void Run(BluOsDevice device, string[] words)
        {
            try
            {
                var method = typeof(BluOsDevice).GetMethod(words[0]);
                if (words[0] == "SearchText")
                {
                    device.SearchText = words.Length > 1 ? words[1] : string.Empty;
                }
                else if (words[0] == "DebugOn")
                {
                    device.DebugOn = ushort.Parse(words[1]);
                }
                else if (method == null || method.IsSpecialName || method.DeclaringType != typeof(BluOsDevice))
                {
                    Console.WriteLine("Unknown command: " + words[0]);
                }
                else
                {
                    method.Invoke(device, method.GetParameters().Select(p => p.ParameterType == typeof(ushort) ? (object)ushort.Parse(words[1]) : null).ToArray());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.InnerException ?? e);
            }
        }
    }
}
