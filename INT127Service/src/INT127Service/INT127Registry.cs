/*
 * Reads and writes registry values under one key path built from a hive name and a base subkey,
 * which defaults to SOFTWARE\<company>\<product> taken from this assembly's attributes. The path
 * string goes to the static Registry methods, and each read overload reports whether a non-null
 * value came back.
 */
using Microsoft.Win32;
using System;
using System.Reflection;

namespace INT127Service
{
    class INT127Registry
    {
        private RegistryKey rootKey;
        private String fullKeyPath = string.Empty;

        /// <summary>
        /// The static initializer dereferences both attribute lookups, so the assembly must carry
        /// AssemblyCompany and AssemblyProduct or the type fails to initialize.
        /// </summary>
        private static String baseSubKey = $@"SOFTWARE\{GetAttribute<AssemblyCompanyAttribute>().Company}\{GetAttribute<AssemblyProductAttribute>().Product}";

		public INT127Registry(RegistryHive _rootHive, String _baseSubKey = null)
		{
			try
			{
                rootKey = GetBaseKey(_rootHive);
                // The base subkey is static, so a non-null argument here also changes the path
                // used by every INT127Registry created afterwards.
                if (null != _baseSubKey)
                {
                    baseSubKey = _baseSubKey;
                }
                FullKeyPath = $@"{rootKey.Name}\{baseSubKey}";
			}
			catch (Exception e)
			{
                // On failure the error is logged and FullKeyPath stays empty, because it is
                // assigned last.
                IxneFenLib.Logger.LogError( $@"{typeof(INT127Registry)}.{MethodBase.GetCurrentMethod().Name} : {_rootHive.ToString()}\{baseSubKey} Exception={e.Message}");
			}
        }
        private String FullKeyPath { get { return fullKeyPath; } set { fullKeyPath = value; } }

        private static T GetAttribute<T>() where T : class
        {
            T attribute = null;
            object[] list = typeof(INT127Registry).Assembly.GetCustomAttributes(typeof(T), true);
            if (0 < list.Length)
            {
                attribute = (T)list[0];
            }
            return attribute;
        }

        /// <summary>
        /// subKey is used as the value name. Registry.GetValue returns null when the key itself is
        /// missing and defaultValue when only the value is missing; a stored value that is not a
        /// string throws InvalidCastException out of this method.
        /// </summary>
        public Boolean ReadSubkey(string subKey, out string value, object defaultValue)
        {
            Boolean success = false;

            value = (String)Registry.GetValue(FullKeyPath, subKey, defaultValue);

            if (null != value)
                success = true;

            return success;
        }

        public Boolean ReadSubkey(string subKey, out int value, object defaultValue)
        {
            Boolean success = false;

            value = (Int32)defaultValue;

            try
            {
                object response = Registry.GetValue(FullKeyPath, subKey, defaultValue);

                if (null != response)
                {
                    // A value that is not a DWORD throws and is swallowed, leaving the default in
                    // place and success false.
                    value = (Int32)response;
                    success = true;
                }
            }
            catch (Exception)
            {
            }

            return success;
        }

        /// <summary>
        /// Same lookup, cast to T; a stored value of another type throws InvalidCastException to
        /// the caller.
        /// </summary>
        public Boolean ReadSubkey<T>(string subKey, out T value, object defaultValue) where T : class
        {
            Boolean success = false;

            Object val = Registry.GetValue(FullKeyPath, subKey, defaultValue);

            value = null;
            if (null != val)
            {
                value = (T)val;
                success = true;
            }

            return success;
        }

        public void WriteSubkey(string subKey, Object value)
        {
            Registry.SetValue(FullKeyPath, subKey, value);
        }

        protected RegistryKey GetBaseKey(RegistryHive rootHive)
        {
            // Opens the 64-bit view when IsWow64 returns true, otherwise the 32-bit view; only the
            // key's Name, such as HKEY_LOCAL_MACHINE, is used to build the path.
            return RegistryKey.OpenBaseKey(rootHive, IxneFenLib.Win32.IsWow64() ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
