/*
 * Pairs the per-device license lists with an offline time in minutes; the constructor fills both,
 * and both stay settable afterwards.
 */
using System.Collections.Generic;
using Zalbevan.SeldeMex.POCOs;

namespace Zalbevan.SeldeMex.Responses
{
    public class UserPluginLicensesResponse
    {
        public List<ZalbevanDeviceWithLicenses> UserPluginLicenses { get; set; }
        public int OfflineTimeInMinutes { get; set; }

        public UserPluginLicensesResponse(List<ZalbevanDeviceWithLicenses> userPluginLicenses, int offlineTimeInMinutes) 
        {
            this.UserPluginLicenses = userPluginLicenses;
            this.OfflineTimeInMinutes = offlineTimeInMinutes;
        }
    }
}
