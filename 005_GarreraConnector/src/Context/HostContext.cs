/*
 * Reports facts about the machine: host name, OS version, friendly OS name, processor architecture
 * and remote-session state. Most values are read once and cached in nullable fields, but
 * SessionName and IsTerminalServerHosted read the environment on every call. The friendly name
 * comes from HKLM values read through a helper that turns every failure into an empty string.
 */
#nullable enable

using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;


namespace Garrera.Connector.Context;

internal class HostContext : IHostContext
{
    private string? _hostname;
    private string? _osVersion;
    private string? _osFriendlyName;
    private string? _osArchitecture;
    private readonly ILogger<HostContext> _logger;

    public HostContext(ILogger<HostContext> logger)
    {
        _logger = logger;
    }

    public string Hostname
    {
        get
        {
            if (_hostname is null)
            {
                _hostname = Environment.MachineName;
            }

            return _hostname;
        }
    }

    public string OsVersion
    {
        get
        {
            if (_osVersion is null)
            {
                _osVersion = GetOSVersionString();
            }

            return _osVersion;
        }
    }

    public string OsFriendlyName
    {
        get
        {
            if (_osFriendlyName is null)
            {
                string osFriendlyName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
                string servicePack = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");

                // An empty ProductName leaves the cache null, so the getter returns null and reads
                // the registry again on the next call.
                if (osFriendlyName != "")
                {
                    // For example, ProductName "Windows 10 Pro" with an empty CSDVersion gives
                    // "Microsoft Windows 10 Pro"; a name that already starts with "Microsoft" gets
                    // no prefix.
                    _osFriendlyName = (osFriendlyName.StartsWith("Microsoft") ? "" : "Microsoft ") + osFriendlyName + ((servicePack != "") ? " " + servicePack : "");
                }
            }

            return _osFriendlyName;
        }
    }

    /// <summary>
    /// Returns "" for a missing key, a missing value, or any exception, including a non-string
    /// value that fails the cast.
    /// </summary>
    private string HKLM_GetString(string path, string key)
    {
        try
        {
            using RegistryKey? rk = Registry.LocalMachine.OpenSubKey(path);

            if (rk is null)
            {
                return "";
            }

            return (string?)rk.GetValue(key) ?? "";
        }
        catch
        {
            return "";
        }
    }

    public string OsArchitecture
    {
        get
        {
            if (_osArchitecture is null)
            {
                _osArchitecture = GetOSArchitecture();
            }

            return _osArchitecture;
        }
    }

    public bool IsTerminalServerHosted
    {
        get
        {
            // This is false when SESSIONNAME is unset.
            return SessionName?.StartsWith("RDP-") ?? false;
        }
    }

    public string? SessionName
    {
        get
        {
            return Environment.GetEnvironmentVariable("SESSIONNAME");
        }
    }
    /// <summary>
    /// Writes host system context information to the log
    /// </summary>
    public void WriteToLog()
    {
        // The interpolated string bakes the values into the message text instead of logging them
        // as structured properties.
        _logger.LogInformation(
                   $@"Hostname: {Hostname}
OsVersion: {OsVersion}
OsArchitecture: {OsArchitecture}
OsFriendlyName: {OsFriendlyName}");
    }

    /// <summary>
    /// Returns the value under HKEY_LOCAL_MACHINE, or null when the key or the value is missing.
    /// </summary>
    private object? GetHklmValue(string keyName, string valueName)
    {
        keyName = @"HKEY_LOCAL_MACHINE\" + keyName;
        object? valueData = Registry.GetValue(keyName, valueName, defaultValue: null);

        if (valueData is null)
        {
            return null;
        }

        return valueData;
    }

    private string GetOSVersionString()
    {
        return Environment.OSVersion.VersionString;
    }

    private string GetOSArchitecture()
    {
        // Any architecture other than these four throws NotSupportedException, which then surfaces
        // from OsArchitecture and WriteToLog.
        return RuntimeInformation.OSArchitecture switch
        {
            Architecture.X86 => "X86",
            Architecture.X64 => "X64",
            Architecture.Arm => "ARM",
            Architecture.Arm64 => "ARM64",
            _ => throw new NotSupportedException(),
        };
    }
}
