/*
 * Reads hardware identifiers from WMI classes and returns them as strings. An empty or unreadable
 * value comes back as null. Each public getter calls one of two GetIdentifier overloads, which
 * read a property from the first instance of a WMI class, optionally only from instances whose
 * flag property reads "True". The getters then add a fallback, a concatenation or a conversion.
 */
using System;
using System.Management;
using System.Globalization;

namespace GarsaNex.PAW.LicenseServer
{
   public class HardwareInfo
    {
        /// <summary>
        /// Filtered overload: instances whose sWmiMustBeTrue property does not render as "True" are
        /// skipped, and the property of the first qualifying instance is returned. Returns "" when
        /// no instance qualifies, and null when reading or converting the property throws, for
        /// example when its value is null.
        /// </summary>
        private string GetIdentifier(string sWmiClass, string sWmiProperty, string sWmiMustBeTrue)
        {
            string result = "";
            ManagementClass mgmt = new ManagementClass(sWmiClass);
            ManagementObjectCollection objCol = mgmt.GetInstances();
            foreach (ManagementObject obj in objCol)
            {
                if (obj[sWmiMustBeTrue].ToString() == "True")
                {
                    if (result == "")
                    {
                        try
                        {
                            result = obj[sWmiProperty].ToString();

                            break;
                        }
                        catch
                        {
                            return null;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Unfiltered overload: the first enumerated instance of the class decides the result, so
        /// where several instances exist only one of them is read.
        /// </summary>
        private string GetIdentifier(string sWmiClass,string sWmiProperty)
        {
            string result = "";
            ManagementClass mgmt = new ManagementClass(sWmiClass);
            ManagementObjectCollection objCol = mgmt.GetInstances();
            foreach (ManagementObject obj in objCol)
            {
                    if (result == "")
                    {
                        try
                        {
                            result = obj[sWmiProperty].ToString();
                            break;
                        }
                        catch
                        {
                            return null;
                        }
                    }

            }
            return result;
        }

        public string GetProcessorID()
        {
            // UniqueId is tried first; a null or empty result falls back to ProcessorId, and an
            // empty fallback is turned into null.
            string result = GetIdentifier("Win32_Processor", "UniqueId");
            if (result == null || result == "")
            {
                result = GetIdentifier("Win32_Processor", "ProcessorId");
            }

            if (result == "")
            {
                return null;
            }
            else
            {
                return result;
            }
        }

        public string GetBiosID()
        {
            // Both BIOS values must be present; the result is IdentificationCode directly followed
            // by SerialNumber, with no separator.
            string result = GetIdentifier("Win32_BIOS", "IdentificationCode");
            if (result == null || result == "")
            {
                return null;
            }
            string serial = GetIdentifier("Win32_BIOS", "SerialNumber");
            if (serial == null || serial == "")
            {
                return null;
            }
            result = result + serial;
            return result;
        }

        public string GetDiskID()
        {
            string result = GetIdentifier("Win32_DiskDrive", "Signature");
            if (result == "")
            {
                return null;
            }
            else
            {
                return result;
            }
        }

        public string GetMotherboardID()
        {
            string result = GetIdentifier("Win32_BaseBoard", "SerialNumber");
            if (result == "")
            {
                return null;
            }
            else
            {
                return result;
            }
        }

        public string GetMacID()
        {
            // Only adapter configurations whose IPEnabled reads "True" are considered, so the MAC
            // of the first such adapter is used.
            string result = GetIdentifier("Win32_NetworkAdapterConfiguration", "MACAddress", "IPEnabled");
            if (result == "")
            {
                return null;
            }
            //Remove the ':'  
            result = result.Replace(":", "");

            // Convert a hexadecimal number to decimal.  
            result = Convert.ToString(long.Parse(result, NumberStyles.HexNumber));
            // The result is the MAC as a decimal number: 00:00:00:00:01:0F becomes 00000000010F,
            // parsed as hex 0x10F, giving "271", so the leading zeros of the MAC do not appear.
            return result;
        }
    }
}
