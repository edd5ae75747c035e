/*
 * Checks two parts of Lanrenix.Hacknet by reading and calling their private static members through
 * reflection. The Manager tests cover InitializeNewDomain and RejectReparse. InitializeNewDomain
 * must leave its static state unset in a 64-bit process. RejectReparse must refuse a pinned file
 * that does not exist and a file outside the package root. The runtime test covers Native: Install
 * starts a bridge, and Shutdown disposes it and clears the field. Parallel tests are turned off
 * for the assembly because these members are process-wide statics.
 */
using System;
using System.IO;
using System.Reflection;
using GarvaRel.Modules;
using Lanrenix.Hacknet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ManagerTests
{
    /// <summary>
    /// Reads a private static field of Manager by name; the tests use it to look at root and pins
    /// after initialization.
    /// </summary>
    static object Static(string name) => typeof(Manager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    static void RejectReparse(string path, string limit)
    {
        // Reflection wraps whatever the target throws in TargetInvocationException, so the inner
        // exception is rethrown to let Assert.Throws see the real type.
        try { typeof(Manager).GetMethod("RejectReparse", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { path, limit }); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    [Fact]
    public void InitializeNewDomainDoesNothingOutsideA32BitClr4Process()
    {
        // The test is only meaningful in a 64-bit process, where IntPtr.Size is 8, so it asserts
        // that first.
        Assert.Equal(8, IntPtr.Size); // this machine's process: 64-bit
        string folder = Path.GetDirectoryName(typeof(Manager).Assembly.Location);
        new Manager().InitializeNewDomain(new AppDomainSetup { ApplicationBase = folder });
        // Both statics still being null shows that InitializeNewDomain set nothing up.
        Assert.Null(Static("root"));
        Assert.Null(Static("pins"));
    }

    [Fact]
    public void APinnedFileThatIsMissingIsRefused()
    {
        // A GUID in "N" format (32 hex digits, no hyphens) keeps each run's folder unique, so
        // leftovers from other runs cannot satisfy the check.
        string root = Path.Combine(Path.GetTempPath(), "hacknet-" + Guid.NewGuid().ToString("N"));
        // Only the subfolder is created and none of the pinned files, so every key resolves to a
        // missing path.
        Directory.CreateDirectory(Path.Combine(root, "Lanrenix.Hacknet"));
        try
        {
            foreach (string key in BootstrapPins.Files.Keys)
                Assert.Throws<FileNotFoundException>(() => RejectReparse(Path.Combine(root, key), root));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void APathOutsideThePackageRootIsRefused()
    {
        string root = Path.Combine(Path.GetTempPath(), "hacknet-" + Guid.NewGuid().ToString("N"));
        // The sibling folder's full path begins with root's full path, so a plain string prefix
        // comparison would accept it; the test expects it to be refused anyway.
        Directory.CreateDirectory(root); Directory.CreateDirectory(root + "2");
        File.WriteAllText(Path.Combine(root + "2", "Hacknet.exe"), "");
        try { Assert.Equal("Outside package root.", Assert.Throws<InvalidDataException>(() => RejectReparse(Path.Combine(root + "2", "Hacknet.exe"), root)).Message); }
        finally { Directory.Delete(root, true); Directory.Delete(root + "2", true); }
    }
}

public class RuntimeTests
{
    /// <summary>
    /// Reads Native's private static bridge field; after Shutdown it is expected to be null.
    /// </summary>
    static EngineBridge Bridge() => (EngineBridge)typeof(Native).GetField("bridge", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void InstallStartsTheBridgeAndShutdownDisposesIt()
    {
        Native.Install(typeof(object).Assembly);
        EngineBridge bridge = Bridge();
        Assert.True(bridge.AdmissionReady);
        // The local still holds the old bridge, so its AdmissionReady can be checked after
        // Shutdown has cleared the field.
        Native.Shutdown();
        Assert.False(bridge.AdmissionReady);
        Assert.Null(Bridge());
    }
}
