/*
 * Checks when the helper writes the per-user ThreadingModel value, using fake hives in which every
 * path opens the same key and each create is recorded.
 */
using AvayaOneXAgentProxy.ComInterop;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace AvayaOneXAgentProxy.Tests;

public sealed class AvayaRegistryHelperTests
{
    private static bool Ensure(FakeHive hkcu, FakeHive hklm) =>
        new AvayaRegistryHelper(NullLogger<AvayaRegistryHelper>.Instance, hkcu, hklm).EnsureApartmentThreadingModel();

    [Fact]
    public void ApartmentInHkcuInAnyCaseCountsAsSetAndWritesNothing()
    {
        var hkcu = new FakeHive(new FakeKey("aPARTment"));
        Assert.True(Ensure(hkcu, new FakeHive()));
        // CreatedWith stays null when no key is created, which is how these tests show that
        // nothing was written.
        Assert.Null(hkcu.CreatedWith);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MissingValueIsWrittenAsVolatileApartment(bool hkcuKeyWithoutValue)
    {
        var hkcu = new FakeHive(hkcuKeyWithoutValue ? new FakeKey() : null);
        Assert.True(Ensure(hkcu, new FakeHive()));
        // Volatile is expected both for a present key without the value and for no key at all.
        Assert.Equal(RegistryOptions.Volatile, hkcu.CreatedWith);
        Assert.Equal("Apartment", hkcu.Key!.ThreadingModel);
    }

    [Fact]
    public void AnyHklmValueWithoutHkcuKeyIsLeftAlone()
    {
        var hkcu = new FakeHive();
        // An HKLM value counts as set even when it is not Apartment.
        Assert.True(Ensure(hkcu, new FakeHive(new FakeKey("Free"))));
        Assert.Null(hkcu.CreatedWith);
    }

    [Fact]
    public void WriteThatDoesNotReadBackFails() =>
        Assert.False(Ensure(new FakeHive(new FakeKey(dropsWrites: true)), new FakeHive()));

    [Fact]
    public void HiveThatThrowsFails() =>
        Assert.False(Ensure(new FakeHive { Throws = true }, new FakeHive()));
}
