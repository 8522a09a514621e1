/*
 * Event data marking a device arrival; it carries no values.
 */
using System;

namespace EvteFen.Devices
{
    public class DeviceArrivedEventArgs: EventArgs
    {

        public DeviceArrivedEventArgs()
        {
        }
    }
}
