/*
 * Groups one device's name and Guid id with its list of user plugin licenses, all as settable
 * properties.
 */
using System;
using System.Collections.Generic;
using Zalbevan.SeldeMex.Lics;

namespace Zalbevan.SeldeMex.POCOs
{
    public class ZalbevanDeviceWithLicenses
    {
        public String ZalbevanDeviceName { get; set; }

        public Guid ZalbevanDeviceId { get; set; }

        public List<UserPluginLicense> Licenses { get; set; }
    }
}
