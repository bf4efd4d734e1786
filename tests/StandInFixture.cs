[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Telbeno.Zalsatia.Services.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Threading;
  using Xunit;

  /// <summary>Runs the stand-in services program (stubs/ServicesStandIn) for the tests of a collection.</summary>
  public sealed class StandInFixture : IDisposable
  {
    private readonly List<string> m_output = new List<string>();
    private Process m_process;

    public StandInFixture()
    {
      Start();
    }

    /// <summary>What the stand-in has printed so far.</summary>
    public string Output
    {
      get
      {
        lock (m_output)
        {
          return string.Join("\n", m_output);
        }
      }
    }

    public void Start()
    {
      ManualResetEvent ready = new ManualResetEvent(false);
      m_process = new Process
      {
        StartInfo = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServicesStandIn.exe"))
        {
          UseShellExecute = false,
          RedirectStandardOutput = true
        }
      };
      m_process.OutputDataReceived += (sender, e) =>
      {
        lock (m_output)
        {
          m_output.Add(e.Data);
        }
        if (e.Data == "ready")
        {
          ready.Set();
        }
      };
      m_process.Start();
      m_process.BeginOutputReadLine();
      Assert.True(ready.WaitOne(TimeSpan.FromSeconds(60)), "the stand-in did not start");
    }

    public void Stop()
    {
      m_process.Kill();
      m_process.WaitForExit();
    }

    public void Dispose()
    {
      Stop();
    }
  }

  [CollectionDefinition("StandIn")]
  public class StandInCollection : ICollectionFixture<StandInFixture>
  {
  }
}
