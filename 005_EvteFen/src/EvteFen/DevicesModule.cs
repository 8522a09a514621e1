/*
 * Registers Nancy routes under the devices API path that describe a device type as JSON. GET
 * reports the device manager's last-seen device, while PUT resolves a name from the route, where
 * current and default map to the manager's current and last-seen devices. Each route returns
 * either a lowercase name or a name plus display name, depending on IncludeDetails and, for PUT,
 * an rgb prefix.
 */
using System;
using System.Linq;
using EvteFen.Controllers;
using Nancy;
using Nancy.ModelBinding;

namespace EvteFen
{
    public class DevicesModule : NancyModule
    {
        public DevicesModule(IRestApiContext restApiContext) : base(RestApiConstants.ApiDevices)
        {
            this.Get(
                RestApiConstants.RouteGet,
                parameters =>
                {
                    var deviceType = restApiContext.GetDeviceManager().GetLastSeenDevice();

                    if (this.IncludeDetails())
                    {
                        var deviceInfos = new[] { new DeviceInfo(deviceType) };

                        return this.Response.AsJson(deviceInfos, HttpStatusCode.OK);
                    }
                    // Wrapping the single device in an array makes the reply a one-item JSON list
                    // of names, the same shape as the detailed reply.
                    var deviceName = (from deviceInfo in new[] { new DeviceInfo(deviceType) } select deviceInfo.Name);

                    return this.Response.AsJson(deviceName, HttpStatusCode.OK);
                });

            // Other names are parsed as a device type, falling back to None when they don't match.
            DeviceType GetDeviceType(String deviceName)
            {
                if (deviceName.EqualsNoCase(RestApiConstants.RoutePropertyCurrent))
                {
                    return restApiContext.GetDeviceManager().GetCurrentDevice();
                }
                else if (deviceName.EqualsNoCase(RestApiConstants.RoutePropertyDefault))
                {
                    return restApiContext.GetDeviceManager().GetLastSeenDevice();
                }
                else
                {
                    return DeviceTypeExtensions.ToDeviceType(deviceName, DeviceType.None);
                }
            }

            this.Put(
                $"{RestApiConstants.RouteGet}/{{name}}",
                parameters =>
                {
                    // The `as` cast gives null for a non-string value, which the check below
                    // rejects along with an empty name.
                    var deviceName = parameters.name.Value as String;

                    if (String.IsNullOrEmpty(deviceName))
                    {
                        throw new ArgumentException();
                    }

                    // The prefix test is case-sensitive, unlike the keyword comparisons in
                    // GetDeviceType.
                    var isRgb = deviceName.StartsWith(RestApiConstants.RoutePropertyRgb);
                    var deviceType = GetDeviceType(deviceName);

                    // Only rgb-prefixed names that resolve to nothing get an empty body; other
                    // unknown names still yield info for None.
                    if (deviceType == DeviceType.None && isRgb)
                    {
                        return "";
                    }

                    var deviceInfo = new DeviceInfo(deviceType);

                    if (isRgb && !this.IncludeDetails())
                    {
                        return this.Response.AsJson(deviceInfo.Name, HttpStatusCode.OK);
                    }

                    return this.Response.AsJson(deviceInfo, HttpStatusCode.OK);
                });
        }

        private class DeviceInfo
        {
            public DeviceInfo(DeviceType deviceType)
            {
                // Name is the enum member's text in lowercase.
                this.Name = deviceType.ToString().ToLower();
                this.DisplayName = deviceType.GetDisplayName();
            }

            public String Name { get; }

            public String DisplayName { get; }
        }
    }
}
