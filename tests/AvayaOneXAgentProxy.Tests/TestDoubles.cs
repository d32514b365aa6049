/*
 * Test doubles for the registry, the COM client and the STA dispatcher, plus the timed take that
 * the pipe tests wait with. The fakes keep what they are asked to do in properties or blocking
 * collections, so a test on its own thread can check work done on a pipe's read thread.
 */
using System.Collections.Concurrent;
using AvayaOneXAgentProxy.ComInterop;
using Microsoft.Win32;

namespace AvayaOneXAgentProxy.Tests;

/// <summary>
/// One key for whatever path is asked, so the tests do not depend on the Wow6432Node choice.
/// </summary>
internal sealed class FakeHive(FakeKey? key = null) : IRegistryHive
{
    public FakeKey? Key { get; private set; } = key;
    public RegistryOptions? CreatedWith { get; private set; }
    public bool Throws { get; init; }

    /// <summary>
    /// Only OpenSubKey throws when Throws is set; CreateSubKey still succeeds.
    /// </summary>
    public IRegistryKey? OpenSubKey(string path, bool writable) =>
        Throws ? throw new UnauthorizedAccessException() : Key;

    public IRegistryKey? CreateSubKey(string path, bool writable, RegistryOptions options)
    {
        CreatedWith = options;
        // An existing key is reused, so a key made without the value takes the write in place.
        return Key ??= new FakeKey();
    }
}

internal sealed class FakeKey(string? threadingModel = null, bool dropsWrites = false) : IRegistryKey
{
    public string? ThreadingModel { get; private set; } = threadingModel;

    public object? GetValue(string name) => name == "ThreadingModel" ? ThreadingModel : null;

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        // A dropping key, or a write of another name or kind, leaves the value as it was, so a
        // read back shows the old value.
        if (!dropsWrites && name == "ThreadingModel" && valueKind == RegistryValueKind.String)
            ThreadingModel = (string)value;
    }

    public void Dispose() { }
}

/// <summary>
/// Stands where the one-X Agent COM client stands, recording each call the proxy makes.
/// </summary>
internal sealed class RecordingComClient : IAvayaComClient
{
    public BlockingCollection<string> Calls { get; } = new();
    public event Action<bool>? ConnectionChanged;
    public event Action<AvayaEventType, int>? EventReceived;
    /// <summary>
    /// Always true, so the proxy sends DeviceConnected each time the pipe joins.
    /// </summary>
    public bool IsAttached => true;

    public void Raise(AvayaEventType type, int value) => EventReceived?.Invoke(type, value);
    public void RaiseConnectionChanged(bool attached) => ConnectionChanged?.Invoke(attached);

    public bool Attach()
    {
        Calls.Add("Attach");
        return true;
    }

    public void Detach() => Calls.Add("Detach");
    public void AnswerCall(short callId) => Calls.Add($"AnswerCall({callId})");
    public void HangupCall(short callId) => Calls.Add($"HangupCall({callId})");
    public void HoldCall(short callId) => Calls.Add($"HoldCall({callId})");
    public void UnholdCall(short callId) => Calls.Add($"UnholdCall({callId})");
    public void MuteCall() => Calls.Add("MuteCall");
    public void UnmuteCall() => Calls.Add("UnmuteCall");
    public void Dispose() => Calls.Add("Dispose");
}

/// <summary>
/// Runs each action at once, since there is no STA thread or message loop here.
/// </summary>
internal sealed class ImmediateDispatcher : IStaDispatcher
{
    /// <summary>
    /// Commands thus run on the pipe's read thread and events on the raising thread, not on one
    /// shared thread.
    /// </summary>
    public void Post(Action action) => action();
}

internal static class Arrivals
{
    public static T TakeWithin<T>(this BlockingCollection<T> items)
    {
        // A ten-second wait turns a lost message into a failed assertion instead of a hang.
        Assert.True(items.TryTake(out var item, TimeSpan.FromSeconds(10)), "nothing arrived in time");
        return item!;
    }
}
