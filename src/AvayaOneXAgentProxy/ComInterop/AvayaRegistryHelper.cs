/*
 * Makes sure the COM class's in-process server is marked Apartment-threaded before the object is
 * created. EnsureApartmentThreadingModel first checks the current-user key, then the machine key,
 * and only when neither settles the question writes a volatile current-user value and reads it
 * back to verify it. Registry access goes through IRegistryHive, so other hive implementations can
 * be supplied through the internal constructor.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AvayaOneXAgentProxy.ComInterop;

/// <summary>
/// Manages registry operations required for Avaya One-X Agent COM component.
/// Ensures the COM object is registered with correct threading model.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AvayaRegistryHelper : IAvayaRegistryHelper
{
    private const string ComClsidPath32 = @"Software\Classes\CLSID\{" + AvayaComGuids.AvayaHeadsetInterfaceClsid + @"}\InprocServer32";
    /// <summary>
    /// On a 64-bit OS the Wow6432Node view is used, where registrations for 32-bit in-process
    /// components are kept.
    /// </summary>
    private const string ComClsidPathWow64 = @"Software\Classes\Wow6432Node\CLSID\{" + AvayaComGuids.AvayaHeadsetInterfaceClsid + @"}\InprocServer32";
    private const string ThreadingModelValue = "ThreadingModel";
    private const string ApartmentModel = "Apartment";

    private readonly ILogger<AvayaRegistryHelper> _logger;
    private readonly IRegistryHive _hkcu;
    private readonly IRegistryHive _hklm;

    /// <summary>
    /// The public constructor binds to the real current-user and local-machine hives.
    /// </summary>
    public AvayaRegistryHelper(ILogger<AvayaRegistryHelper> logger)
        : this(logger, new RegistryHiveAdapter(Microsoft.Win32.Registry.CurrentUser), new RegistryHiveAdapter(Microsoft.Win32.Registry.LocalMachine)) { }

    internal AvayaRegistryHelper(ILogger<AvayaRegistryHelper> logger, IRegistryHive hkcu, IRegistryHive hklm)
    {
        _logger = logger;
        _hkcu = hkcu;
        _hklm = hklm;
    }

    /// <summary>
    /// Ensures the Avaya One-X Agent COM object ThreadingModel is set to Apartment in the volatile HKCU key.
    /// This is required for managed COM instantiation of the apartment-threaded component.
    /// On machines with a machine-wide setting (HKLM), skips the HKCU write to avoid
    /// permission errors and unnecessary writes.
    /// </summary>
    public bool EnsureApartmentThreadingModel()
    {
        // Any registry exception, such as denied access, becomes false; Attach then only logs a
        // warning.
        try
        {
            if (IsThreadingModelSet())
            {
                _logger.LogDebug("Avaya COM ThreadingModel already set to Apartment");
                return true;
            }

            return SetThreadingModel();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to ensure Avaya COM threading model");
            return false;
        }
    }

    private bool IsThreadingModelSet()
    {
        // The path follows the operating system's bitness, not the bitness of this process.
        var path = Environment.Is64BitOperatingSystem ? ComClsidPathWow64 : ComClsidPath32;

        using var hkcuKey = _hkcu.OpenSubKey(path, writable: false);
        // When the current-user key exists, it alone decides: a value such as "Free" returns
        // false, and SetThreadingModel then overwrites it with Apartment.
        if (hkcuKey != null)
        {
            var value = hkcuKey.GetValue(ThreadingModelValue) as string;
            if (value == null)
            {
                _logger.LogInformation(
                    "Avaya COM ThreadingModel value absent at HKCU\\{Path}; will write",
                    path);
                return false;
            }

            var isSet = value.Equals(ApartmentModel, StringComparison.OrdinalIgnoreCase);
            _logger.LogInformation(
                "Avaya COM ThreadingModel at HKCU\\{Path} = '{Value}' (expected '{Expected}', isSet={IsSet})",
                path, value, ApartmentModel, isSet);
            return isSet;
        }

        _logger.LogInformation(
            "Registry key not found at HKCU\\{Path}",
            path);

        // Reached only when the current-user key is missing.
        var hklmKey = _hklm.OpenSubKey(path, writable: false);
        try
        {
            if (hklmKey != null)
            {
                var hklmValue = hklmKey.GetValue(ThreadingModelValue) as string;
                if (hklmValue != null)
                {
                    var machineWideApartment = string.Equals(hklmValue, ApartmentModel, StringComparison.OrdinalIgnoreCase);
                    if (machineWideApartment)
                    {
                        _logger.LogInformation(
                            "Avaya COM ThreadingModel already set machine-wide at HKLM\\{Path}; skipping HKCU write",
                            path);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Avaya COM ThreadingModel at HKLM\\{Path} = '{Value}' (not '{Expected}'); will not override machine-wide setting with HKCU volatile key",
                            path, hklmValue, ApartmentModel);
                    }
                    // Any machine-wide value returns true, so nothing is written. Example: an HKLM
                    // value of "Both" logs a warning and still skips the current-user write.
                    return true;
                }
            }
        }
        finally
        {
            // Disposes the machine key on every path, including the early return above.
            hklmKey?.Dispose();
        }

        // With no current-user key and no machine value, returning false makes the caller write
        // the key.
        return false;
    }

    private bool SetThreadingModel()
    {
        var path = Environment.Is64BitOperatingSystem ? ComClsidPathWow64 : ComClsidPath32;

        _logger.LogDebug("Setting ThreadingModel at HKCU\\{Path}", path);

        // A volatile key lives only in memory and disappears at restart, so the value is recreated
        // by the Attach that follows a reboot.
        using var key = _hkcu.CreateSubKey(path, writable: true, RegistryOptions.Volatile);
        if (key == null)
        {
            _logger.LogError("Failed to create/open registry key at HKCU\\{Path}", path);
            return false;
        }

        key.SetValue(ThreadingModelValue, ApartmentModel, RegistryValueKind.String);

        // Reading back gives null when the value is missing or not a string, and the comparison
        // ignores case.
        var written = key.GetValue(ThreadingModelValue) as string;
        var verified = string.Equals(written, ApartmentModel, StringComparison.OrdinalIgnoreCase);
        if (verified)
            _logger.LogInformation("Set Avaya COM ThreadingModel=Apartment at HKCU\\{Path} (volatile)", path);
        else
            _logger.LogError("Registry write verification failed at HKCU\\{Path}: read back '{Value}'", path, written ?? "<null>");

        return verified;
    }
}
