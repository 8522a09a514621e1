/*
 * Answers whether a sound device or a USB device of a known kind is attached by querying a WMI
 * class and testing each instance's device id with a DeviceHelpers predicate, stopping at the
 * first match. GetDeviceId reads the id straight from a sound device. For a USB controller
 * association it parses the id out of the Dependent object path, and it returns null for anything
 * else.
 */
namespace Zalbevan
{
    using System;
    using System.Management;
    using System.Text.RegularExpressions;

    public static class ManagementDeviceHelpers
    {
        public static Boolean IsZalbevan1DevicePresent()
        {
            ManagementObjectCollection moc;
            Boolean response;

            using (var searcher = new ManagementObjectSearcher("Select * From Win32_SoundDevice"))
            {
                // The collection outlives the searcher and is disposed explicitly after the loop.
                moc = searcher.Get();
            }

            response = false;
            foreach (var instance in moc)
            {
                if (DeviceHelpers.IsZalbevan1Device(GetDeviceId(instance)))
                {
                    response = true;
                    break;
                }
            }
            moc.Dispose();

            return response;
        }

        public static Boolean IsAtmelDevicePresent()
        {
            ManagementObjectCollection moc;
            Boolean response;

            using (var searcher = new ManagementObjectSearcher("Select * From Win32_USBControllerDevice"))
            {
                moc = searcher.Get();
            }

            response = false;
            foreach (var instance in moc)
            {
                if (DeviceHelpers.IsAtmelDevice(GetDeviceId(instance)))
                {
                    response = true;
                    break;
                }
            }
            moc.Dispose();

            return response;
        }

        private static String GetDeviceId(ManagementBaseObject targetInstance)
        {
            // The class path tells which of the two queries produced the instance.
            var classPath = targetInstance.ClassPath.Path;
            if (classPath.ContainsNoCase("Win32_SoundDevice"))
            {
                return targetInstance.Properties["DeviceID"].Value as String;
            }

            if (classPath.ContainsNoCase("Win32_USBControllerDevice"))
            {
                var dependent = targetInstance.Properties["Dependent"].Value as String;
                // The lazy group stops at the first closing quote, so it captures only the value
                // inside DeviceID="..." within the Dependent path.
                var match = Regex.Match(dependent, "DeviceID=\"(.*?)\"", RegexOptions.IgnoreCase);
                if (match.Success && match.Groups.Count == 2)
                {
                    return match.Groups[1].Value;
                }
                Tracer.Trace($"Unknown dependent: {dependent}");
            }
            else
            {
                Tracer.Trace($"Unknown device type: {classPath}");
            }
            // Null is handed to the DeviceHelpers predicate, both for unparsed paths and for
            // unknown classes.
            return null;
        }
    }
}
