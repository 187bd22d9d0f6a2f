using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Garrera.Connector.Context;

/// <summary>
/// The Garrera ERP settings under HKEY_LOCAL_MACHINE\SOFTWARE\Garrera5. A missing key, a missing
/// value or any exception reads as empty, as HostContext reads the registry.
/// </summary>
internal class Garrera5Registry
{
    public const string RegistryKey = @"SOFTWARE\Garrera5";

    public string RegistryKeyRoot => "Garrera5";

    public bool IsStandAlone => HKLM_GetString("StandAlone") == "1";

    public string ApplicationDataPath => HKLM_GetString("ApplicationDataPath");

    public string ServerServiceName => HKLM_GetString("ServerServiceName");

    public string ServerAdminsPath => HKLM_GetString("ServerAdminsPath");

    public string Build => HKLM_GetString("Build");

    public string ServerName => HKLM_GetString("ServerName");

    public string GarreraVersion => HKLM_GetString("Version");

    public string GarreraInstallDirectory() => HKLM_GetString("InstallDir");

    public IDictionary<string, string> GetDictionaryContainingAllRegistrySettings
    {
        get
        {
            var result = new RegistrySettings();
            try
            {
                using RegistryKey? rk = Registry.LocalMachine.OpenSubKey(RegistryKey);
                foreach (var name in rk?.GetValueNames() ?? Array.Empty<string>())
                {
                    result[name] = Convert.ToString(rk!.GetValue(name)) ?? "";
                }
            }
            catch
            {
                // No registry: no settings.
            }
            return result;
        }
    }

    /// <summary>
    /// The settings by name, without case; a name that is not set reads as null.
    /// </summary>
    private class RegistrySettings : Dictionary<string, string>, IDictionary<string, string>
    {
        public RegistrySettings() : base(StringComparer.OrdinalIgnoreCase) { }

        string IDictionary<string, string>.this[string name]
        {
            get => TryGetValue(name, out var value) ? value : null;
            set => this[name] = value;
        }
    }

    private static string HKLM_GetString(string key)
    {
        try
        {
            using RegistryKey? rk = Registry.LocalMachine.OpenSubKey(RegistryKey);

            return Convert.ToString(rk?.GetValue(key)) ?? "";
        }
        catch
        {
            return "";
        }
    }
}
