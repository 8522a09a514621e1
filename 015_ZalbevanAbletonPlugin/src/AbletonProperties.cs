/*
 * Data contracts for a device and its parameters, serialized under snake_case member names.
 * AbletonDeviceProperties holds the device name, its parameters and its chains. Each DeviceChain
 * in turn holds more AbletonDeviceProperties, so devices and chains can nest to any depth.
 * AbletonParameter can also format itself as one delimited line.
 */
namespace Zalbevan.AbletonPlugin
{
    using System.Diagnostics;
    using System.Globalization;
    using System.Runtime.Serialization;

    [DataContract]
    [DebuggerDisplay("Param {Name} ({DisplayName})")]
    public class AbletonParameter
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "default_value")]
        public float DefaultValue { get; set; }

        [DataMember(Name = "max_value")]
        public float MaxValue { get; set; }

        [DataMember(Name = "min_value")]
        public float MinValue { get; set; }

        [DataMember(Name = "state")]
        public AbletonParameterState State { get; set; }

        [DataMember(Name = "is_quantized")]
        public bool IsQuantized { get; set; }

        [DataMember(Name = "display_name")]
        public string DisplayName { get; set; }

        [DataMember(Name = "iterable")]
        public bool Iterable { get; set; }

        [DataMember(Name = "logarithmic")]
        public bool Logarithmic { get; set; }

        /// <summary>
        /// Writes name, default, max, min, quantized and iterable with the invariant culture, so
        /// floats always use '.' as the decimal point. Each odd placeholder is a ';' char between
        /// two literal semicolons, so fields end up separated by ";;;", e.g.
        /// "Gain;;;0.5;;;1;;;0;;;False;;;True". State, DisplayName and Logarithmic are left out,
        /// and a null Name throws.
        /// </summary>
        public override string ToString() =>
            string.Format(
                "{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10}",
                this.Name.ToString(CultureInfo.InvariantCulture),
                ';',
                this.DefaultValue.ToString(CultureInfo.InvariantCulture),
                ';',
                this.MaxValue.ToString(CultureInfo.InvariantCulture),
                ';',
                this.MinValue.ToString(CultureInfo.InvariantCulture),
                ';',
                this.IsQuantized.ToString(CultureInfo.InvariantCulture),
                ';',
                this.Iterable.ToString(CultureInfo.InvariantCulture));
    }

    [DataContract]
    public class AbletonDeviceProperties
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "parameters")]
        public AbletonParameter[] Parameters { get; set; }

        [DataMember(Name = "chains")]
        public DeviceChain[] Chains { get; set; }
    }
}
