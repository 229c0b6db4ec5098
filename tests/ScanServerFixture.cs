using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the logger's and the resolver's statics and the one registered server.
[CollectionDefinition("Security")]
public class SecurityCollection : ICollectionFixture<ScanServerFixture>
{
}

// Starts the scanning-server stand-in once, as the scanning service runs before Exchange starts;
// each test writes the rules that the server answers from.
public class ScanServerFixture : IDisposable
{
    private readonly string rulesPath = Path.GetTempFileName();

    public ScanServerFixture()
    {
        ScanServer.ScanServer.Register(rulesPath);
    }

    public void Rules(params string[] lines)
    {
        File.WriteAllLines(rulesPath, lines);
    }

    // What the action printed, the server's lines among it.
    public static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return printed.ToString();
    }

    // The server answers on a thread of its own; what it did shows once it has called AsyncCompletion.
    public static void WaitFor(Func<bool> completed)
    {
        Assert.True(SpinWait.SpinUntil(completed, 10000));
    }

    public static void SetValue(string key, string name, object value)
    {
        using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
        {
            registryKey.SetValue(name, value);
        }
    }

    public static void DeleteValue(string key, string name)
    {
        using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
        {
            registryKey.DeleteValue(name, false);
        }
    }

    public void Dispose()
    {
        File.Delete(rulesPath);
    }
}
