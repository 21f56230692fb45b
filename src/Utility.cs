using System;
using Microsoft.Win32;

namespace GDUploadExec
{
    class Utility
    {
        /// <summary>
        /// Gets the value of a registry key value of int in HKEY_LOCAL_MACHINE
        /// </summary>
        /// <param name="inRegKey">Regkey</param>
        /// <param name="inRegName">name of value</param>
        /// <param name="defValue">default value</param>
        /// <returns>value</returns>
        public static int getLocalRegKeyValueInt(String inRegKey, String inRegName, int defValue)
        {
            try
            {
                int rs = defValue;
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(inRegKey, false);
                if (rk != null)
                {
                    // The key is closed before the cast, which throws if the stored value is not
                    // an int. The catch below then returns defValue.
                    object value = rk.GetValue(inRegName, defValue);
                    rk.Close();
                    rs = (int)value;
                }
                return rs;
            }
            catch
            {
                return defValue;
            }
        }
    }
}
