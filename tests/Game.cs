namespace TrashStation.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using BepInEx;
    using BepInEx.Bootstrap;
    using Xunit;
    using Xunit.Abstractions;
    using Xunit.Sdk;

    /// <summary>
    /// The host's start, once for every job test: the game's data, the plug-in loaded by the
    /// stand-in BepInEx with a config file of its own, the end of loading, then a game.
    /// </summary>
    public sealed class Game
    {
        public const string Config = "[General]\nLanguage = Turkish\n\n[Converter window]\nListWidth = 9999\nListUp = high\n\n[Incinerator]\nMaxPointsPerMinute = 6000\n";
        public readonly BaseUnityPlugin Plugin;
        public readonly string Log;

        public Game()
        {
            var folder = Path.Combine(Path.GetTempPath(), "trash-station-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, TrashStation.Plugin.Guid + ".cfg"), Config);
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                LDB.Load();
                Plugin = Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "TrashStation.dll"), folder);
                VFPreload.EndLoad();
            }
            finally
            {
                Console.SetOut(console);
            }

            Log = log.ToString();
            GameMain.Begin();
        }
    }

    // Unloading removes the patches that every other job runs through, so it goes last.
    public sealed class UnloadLast : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name == nameof(JobTests.Unload));
        }
    }

    [TestCaseOrderer("TrashStation.Tests.UnloadLast", "Tests")]
    public partial class JobTests : IClassFixture<Game>
    {
        readonly Game game;
        readonly PlanetFactory factory;

        public JobTests(Game game)
        {
            this.game = game;
            factory = GameMain.data.factories[0];
        }

        static uint Target(EFactoryIOTargetType type, int id) => (uint)type | (uint)id;

        // A trash converter on its first output recipe, and its assembler.
        int Converter(out int asm)
        {
            var entity = factory.Build(Plugin.ConverterItem, Plugin.FirstOutputRecipe);
            asm = factory.entityPool[entity].assemblerId;
            return entity;
        }

        int Incinerator(out int gen)
        {
            var entity = factory.Build(Plugin.IncineratorItem);
            gen = factory.entityPool[entity].powerGenId;
            return entity;
        }
    }
}
