/*
 * Turns a device's parameter description into two arrays of plugin action parameters. Quantized
 * parameters become buttons. All other parameters become encoders, whose id ends in a step size of
 * one fiftieth of the parameter's range. Nested rack chains are walked recursively, so their
 * parameters are added with path-like id prefixes and device-named display prefixes.
 */
namespace Zalbevan.AbletonPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public class AbletonDevice
    {
        private PluginActionParameter[] _currentDeviceEncodersActionParameters;

        private PluginActionParameter[] _currentDeviceButtonsActionParameters;

        /// <summary>
        /// Empty arrays until a device is set, so the parameterless constructor leaves callers no
        /// nulls.
        /// </summary>
        public PluginActionParameter[] CurrentDeviceEncoders => this._currentDeviceEncodersActionParameters ?? new PluginActionParameter[0];

        public PluginActionParameter[] CurrentDeviceButtons => this._currentDeviceButtonsActionParameters ?? new PluginActionParameter[0];

        public AbletonDeviceProperties SelectedDeviceProperties { get; private set; }

        public AbletonDevice()
        {
        }

        public AbletonDevice(AbletonDeviceProperties deviceProperties) => this.SetCurrentDevice(deviceProperties);

        private void SetCurrentDevice(AbletonDeviceProperties deviceProperties)
        {
            this.SelectedDeviceProperties = deviceProperties;

            // Only the device's own parameters are filtered to the active state; those reached
            // through chains are taken unfiltered.
            var rackParameters = deviceProperties.Parameters.Where(p => p.State == AbletonParameterState.active).ToArray();
            var currentButtons = GetButtons(rackParameters);
            var currentEncoders = GetEncoders(rackParameters);

            // If there are chains (racks)
            if (deviceProperties.Chains != null)
            {
                // Process each chain
                foreach (var chain in deviceProperties.Chains)
                {
                    GetChainsParameters(chain, currentButtons, currentEncoders);
                }
            }

            // Filtering parameters on button type
            this._currentDeviceButtonsActionParameters = currentButtons.ToArray();

            // Filtering parameters on encoder type
            this._currentDeviceEncodersActionParameters = currentEncoders.ToArray();
        }

        /// <summary>
        /// With null prefixes the concatenation yields just the parameter's name and display name.
        /// </summary>
        private static List<PluginActionParameter> GetButtons(IEnumerable<AbletonParameter> parameters, String parameterPrefix = null, String namePrefix = null) =>
            parameters
                .Where(p => p.IsQuantized)
                .Select(p => new PluginActionParameter(parameterPrefix + p.Name, namePrefix + p.DisplayName, "Rotate to switch values"))
                .ToList();

        private static List<PluginActionParameter> GetEncoders(IEnumerable<AbletonParameter> parameters, String parameterPrefix = null, String namePrefix = null) =>
            parameters
                .Where(p => p.IsQuantized == false)
                .Select(p =>
                {
                    // A non-negative minimum gives Max - Min (20 to 120 gives 100, step "2"); a
                    // negative minimum uses Max alone (-50 to 50 gives 50, step "1").
                    var valueRange = p.MinValue;
                    if (valueRange >= 0)
                    {
                        valueRange = p.MaxValue - p.MinValue;
                    }
                    else
                    {
                        valueRange = p.MaxValue;
                    }
                    // Invariant culture keeps a dot as the decimal separator in the id whatever
                    // the system locale.
                    var steps = (valueRange / 50).ToString(CultureInfo.InvariantCulture);
                    return new PluginActionParameter($"{parameterPrefix}{p.Name}-{'±'}{steps}", namePrefix + p.DisplayName, "Rotate to increase/decrease value");
                })
                .ToList();

        private void GetChainsParameters(DeviceChain chain, List<PluginActionParameter> buttons, List<PluginActionParameter> encoders, String parent = null)
        {
            // A null parent concatenates as empty, so top-level chain A gives " → A"; nested calls
            // pass the device prefix such as " → A → Comp-" as parent, adding one chain and device
            // per level.
            parent += " → " + chain.Name;
            foreach (var chainDeviceProperty in chain.DevicesProperties)
            {
                var parameterPrefix = parent + " → " + chainDeviceProperty.Name + "-";
                // Ids carry the full path, e.g. " → A → Comp-Threshold", while display names only
                // gain "Comp::".
                buttons.AddRange(GetButtons(chainDeviceProperty.Parameters, parameterPrefix, chainDeviceProperty.Name + "::"));
                encoders.AddRange(GetEncoders(chainDeviceProperty.Parameters, parameterPrefix, chainDeviceProperty.Name + "::"));

                // If there are chains (racks) inside
                if (chainDeviceProperty.Chains != null)
                {
                    // Process each chain
                    foreach (var device in chainDeviceProperty.Chains)
                    {
                        GetChainsParameters(device, buttons, encoders, parameterPrefix);
                    }
                }
            }
        }
    }
}
