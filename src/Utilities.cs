using System;
using System.Text;

namespace GarsaNex.PAW.LicenseServer
{
    public static class Utilities
    {
        public static string GetEnumResourceString(Object enumValue)
        {
            Type type = enumValue.GetType();
            string enumValueName = Enum.GetName(enumValue.GetType(), enumValue);
            string resourceKey = string.Format("{0}_{1}", type.Name, enumValueName);
            string rValue = Properties.Resources.ResourceManager.GetString(resourceKey);
            return rValue;
        }
    }
}
