[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Telbeno.Zalsatia.Services.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using System.Windows.Forms;
  using Telbeno.Zalsatia.Common;
  using Telbeno.Zalsatia.Dialogs;
  using Xunit;

  /// <summary>Runs the stand-in services program (stubs/ServicesStandIn) for the tests of a collection.</summary>
  public sealed class StandInFixture : IDisposable
  {
    private readonly List<string> m_output = new List<string>();
    private readonly string m_userFolder = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath;
    private readonly Dictionary<string, string> m_shippedUserFiles;
    private Process m_process;

    public StandInFixture()
    {
      // Under Mono the first HttpUtility.UrlEncode reads the web configuration, which replaces the
      // application's own (and with it the WCF endpoint) unless the host has set the encoder.
      System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
      m_shippedUserFiles = Directory.GetFiles(m_userFolder).ToDictionary(path => path, File.ReadAllText);
      Start();
    }

    /// <summary>
    /// Runs an action that retrieves the configuration, closing each version dialog it opens, then
    /// puts the shipped user folder back and reloads it. Gives the messages of the dialogs.
    /// </summary>
    public List<string> WhileConfigIsRetrieved(Action action)
    {
      List<string> messages = new List<string>();
      try
      {
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
          timer.Tick += (sender, e) =>
          {
            foreach (Form dialog in Application.OpenForms.OfType<VersionDialog>().ToList())
            {
              messages.Add(dialog.Controls["versionMessage"].Text);
              dialog.Close();
            }
          };
          timer.Start();
          action();
        }
      }
      finally
      {
        File.Delete(m_userFolder + "VersionData.xml");
        foreach (KeyValuePair<string, string> file in m_shippedUserFiles)
        {
          File.WriteAllText(file.Key, file.Value);
        }
        ServiceClient.Current.LoadUITemplate();
      }
      return messages;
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
