/*
 * Puts the registry behind small interfaces so AvayaRegistryHelper can run against real hives or
 * substitutes. The two internal adapters forward each call to a Microsoft.Win32 RegistryKey.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace AvayaOneXAgentProxy.ComInterop;

public interface IAvayaRegistryHelper
{
    bool EnsureApartmentThreadingModel();
}

public interface IRegistryHive
{
    IRegistryKey? OpenSubKey(string path, bool writable);
    IRegistryKey? CreateSubKey(string path, bool writable, RegistryOptions options);
}

/// <summary>
/// Disposing the wrapper disposes the underlying key, so callers own each key returned by
/// OpenSubKey or CreateSubKey.
/// </summary>
public interface IRegistryKey : IDisposable
{
    object? GetValue(string name);
    void SetValue(string name, object value, RegistryValueKind valueKind);
}

[SupportedOSPlatform("windows")]
internal sealed class RegistryKeyAdapter : IRegistryKey
{
    private readonly RegistryKey _key;

    internal RegistryKeyAdapter(RegistryKey key) => _key = key;

    public object? GetValue(string name) => _key.GetValue(name);
    public void SetValue(string name, object value, RegistryValueKind valueKind) => _key.SetValue(name, value, valueKind);
    public void Dispose() => _key.Dispose();
}

[SupportedOSPlatform("windows")]
internal sealed class RegistryHiveAdapter : IRegistryHive
{
    /// <summary>
    /// The wrapped root hive is never disposed here.
    /// </summary>
    private readonly RegistryKey _hive;

    internal RegistryHiveAdapter(RegistryKey hive) => _hive = hive;

    public IRegistryKey? OpenSubKey(string path, bool writable)
    {
        var key = _hive.OpenSubKey(path, writable);
        // A missing key yields null rather than an adapter, so callers test for null just as with
        // RegistryKey.
        return key != null ? new RegistryKeyAdapter(key) : null;
    }

    public IRegistryKey? CreateSubKey(string path, bool writable, RegistryOptions options)
    {
        var key = _hive.CreateSubKey(path, writable, options);
        return key != null ? new RegistryKeyAdapter(key) : null;
    }
}
