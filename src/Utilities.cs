/*
 * Builds a resource key as "<enum type name>_<value name>" and returns the matching string from
 * the project resources.
 */
using System;
using System.Text;

namespace GarsaNex.PAW.LicenseServer
{
    public static class Utilities
    {
        public static string GetEnumResourceString(Object enumValue)
        {
            Type type = enumValue.GetType();
            string enumValueName = Enum.GetName(type, enumValue);
            string resourceKey = string.Format("{0}_{1}", type.Name, enumValueName);
            return Properties.Resources.ResourceManager.GetString(resourceKey);
        }
    }
}
