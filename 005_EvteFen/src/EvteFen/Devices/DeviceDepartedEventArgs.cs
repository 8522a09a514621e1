/*
 * Event data marking a device departure; it carries no values.
 */
using System;

namespace EvteFen.Devices
{
    public class DeviceDepartedEventArgs : EventArgs
    {

        public DeviceDepartedEventArgs()
        {
        }
    }
}
