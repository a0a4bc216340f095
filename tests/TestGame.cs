using System;
using System.IO;
using HiggsModel;
using UnityEngine.SceneManagement;
using Xunit;

// One process holds the plug-in's statics, as in the game: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HiggsModel.Tests
{
    /// <summary>
    /// The game's start, once per process and before any other test touches the plug-in: Awake
    /// with the suits " Higgs, ,Alt,", a scene before the render pipeline is up and one after it.
    /// </summary>
    internal static class TestGame
    {
        internal static readonly string ConfigPath =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "syrelor.higgsmodel.cfg");
        internal static readonly string WaitLog, BuildLog;

        static TestGame()
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            WaitLog = Capture(() =>
            {
                Host.StartPlugin();
                Plugin.SuitNames.Value = " Higgs, ,Alt,";
                SceneManager.LoadScene("InitScene");
            });
            Host.StartRenderPipeline();
            BuildLog = Capture(() => SceneManager.LoadScene("MainMenu"));
        }

        internal static void Start() { } // runs the static constructor

        /// <summary>The plug-in's log lines while the action runs.</summary>
        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }
    }
}
