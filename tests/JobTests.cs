/*
 * Runs the plug-in end to end inside the example's Game. Each test may first write the config
 * file, then builds players and enemies from argument strings and steps the engine. It then reads
 * back positions, anchor state, enemy health, hit counts, line renderers and console text. xUnit
 * builds a new instance for every test, so the constructor gives each test a fresh console writer
 * and Dispose empties the scene and removes the config file afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChainGang.Example;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChainGang.Tests
{
    /// The jobs of the plug-in, loaded and run by the example's game.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Relative to the working directory. Tests always call Configure before new Game, so the
        /// settings are in place when the plug-in is added.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/ror2.chaingang.cfg";
        private const string ChainKey = "RoR2/Base/Gravekeeper/matGravekeeperHookChain.mat";
        private const string RopeKey = "RoR2/Base/Loader/matLoaderHookRope.mat";
        private readonly StringWriter output = new StringWriter();

        public JobTests()
        {
            Console.SetOut(output);
        }

        public void Dispose()
        {
            // Destroying every object that carries a component takes the plug-in, run, players,
            // enemies and lines with it. The missing-asset test also calls this midway to start
            // its second game on an empty scene.
            foreach (Component component in Object.FindObjectsOfType<Component>())
                Object.Destroy(component.gameObject);
            // Deleting the file returns later tests to the default settings, such as the 14 m
            // length.
            if (File.Exists(ConfigPath))
                File.Delete(ConfigPath);
        }

        private static void Configure(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, text);
        }

        private static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
                Engine.Step();
        }

        private static LineRenderer[] Shown()
        {
            // Spare renderers stay in the scene while hidden, so only enabled ones count as drawn
            // links.
            return Object.FindObjectsOfType<LineRenderer>().Where(line => line.enabled).ToArray();
        }

        [Fact]
        public void LoadBindsClampedSettingsAndUnloadDropsAllFourSubscriptions()
        {
            // A length of 100 is held to 60, as the single announcement shows, and a width of 9 is
            // held to 2.
            Configure("[Chain]\nLength = 100\n\n[Visuals]\nWidth = 9\n");
            Game game = new Game("player=0,0,0", "player=12,0,0");
            Step(60);
            LineRenderer line = Shown().Single();
            Assert.Equal(2f, line.startWidth);

            // Once the plug-in is gone nothing reacts. The moved body is not pulled back, the
            // line's last point stays at 12, ending the run leaves the line shown, and the new run
            // adds no second announcement.
            Object.Destroy(game.plugin);
            game.players[1].transform.position = new Vector3(100f, 0f, 0f);
            Step(1);
            Assert.Equal(100f, game.players[1].corePosition.x);
            Assert.Equal(12f, line.GetPosition(19).x);
            Object.Destroy(game.run);
            Assert.True(line.enabled);
            new GameObject("Run").AddComponent<Run>();
            Assert.Equal("ChainGang: chain length 60 m\n", output.ToString());
        }

        [Fact]
        public void RunStartAnnouncesTheChainLength()
        {
            new Game();
            Assert.Equal("ChainGang: chain length 14 m\n", output.ToString());
        }

        [Fact]
        public void StretchedLinkDragsGroundedPlayersTogetherOnceTheSlackIsOver()
        {
            // Players 18 m apart on a 14 m chain give 4 m of excess, under the 5 m lift-off edge,
            // so the pull stays on the ground. After 50 steps of 0.02 s nothing has moved yet.
            Game game = new Game("player=0,0,0", "player=18,0,0");
            Step(50);
            Assert.Equal(18f, game.players[1].corePosition.x);

            Step(3);
            // 2.5 m/s per meter of the 4 m excess, 0.02 s a step, along the ground.
            Assert.Equal(0.2f, game.players[0].corePosition.x, 4);
            Assert.Equal(17.8f, game.players[1].corePosition.x, 4);
            Assert.Equal(0f, game.players[1].corePosition.y);
        }

        [Fact]
        public void FarStretchLiftsAGroundedPlayer()
        {
            // 20 m apart gives 6 m of excess, more than the 5 m a level pull needs to lift a
            // grounded body.
            Game game = new Game("player=0,0,0", "player=20,0,0");
            Step(53);
            CharacterMotor motor = game.players[0].characterMotor;
            Assert.False(motor.isGrounded);
            Assert.True(motor.velocity.y >= ChainMath.LiftSpeed);
        }

        [Fact]
        public void BeyondTheHardStretchAPlayerInTheAirGetsTheHardStepAndTheSpring()
        {
            // 30 m apart gives 16 m of excess, well past the 8 m at which HardPullStep still gives
            // 0.
            Game game = new Game("player=0,0,0,air", "player=30,0,0,air");
            Step(53);
            // 0.9 m hard step plus the spring's 150 m/s² cap over one 0.02 s step.
            Assert.Equal(0.96f, game.players[0].corePosition.x, 4);
            Assert.Equal(29.04f, game.players[1].corePosition.x, 4);
        }

        [Fact]
        public void ChainLinksLivingPlayersOnFootInTheOrderOfTheirNetworkIds()
        {
            // The dead body at 5 and the body in a vehicle at 10 are left out, so the links join
            // 0–15 and 15–30.
            new Game("player=0,0,0", "player=5,0,0,dead", "player=10,0,0,vehicle", "player=15,0,0", "player=30,0,0");
            Step(1);
            Assert.Equal(new[] { 0f, 15f, 15f, 30f }, Shown().SelectMany(line => new[] { line.GetPosition(0).x, line.GetPosition(19).x }));

            // Giving the first master the highest id moves it to the end of the order, so the
            // links become 15–30 and 30–0.
            PlayerCharacterMasterController.instances[0].master.netId.Value = uint.MaxValue;
            Step(1);
            Assert.Equal(new[] { 15f, 30f, 30f, 0f }, Shown().SelectMany(line => new[] { line.GetPosition(0).x, line.GetPosition(19).x }));
        }

        [Fact]
        public void AClientPullsOnlyTheBodyItOwnsAndStrikesNothing()
        {
            // On a client only the first player listed has authority. The second body therefore
            // stays at 30, and the enemy on the straight link is never struck.
            Game game = new Game("client", "player=0,0,0,air", "player=30,0,0,air", "enemy=15,0,0");
            Step(53);
            Assert.True(game.players[0].corePosition.x > 0f);
            Assert.Equal(30f, game.players[1].corePosition.x);
            Assert.Equal(100f, game.enemies[0].health);
        }

        [Fact]
        public void AnchorSmoothsTheVelocityAndATeleportZeroesItWithASecondOfSlack()
        {
            Game game = new Game("player=0,0,0", "player=5,0,0");
            Step(60);
            ChainAnchor anchor = game.players[1].GetComponent<ChainAnchor>();
            Assert.True(anchor.slackTime <= 0f);

            // 1 m in one 0.02 s step is 50 m/s. Blended at 0.35 against the earlier zero velocity,
            // it gives 17.5.
            game.players[1].transform.position = new Vector3(6f, 0f, 0f);
            Step(1);
            Assert.Equal(0.35f * 50f, anchor.velocity.x, 3);

            // A 4.5 m jump in one step is past the teleport edge, so the velocity is dropped and a
            // second of slack begins.
            game.players[1].transform.position = new Vector3(10.5f, 0f, 0f);
            Step(1);
            Assert.Equal(Vector3.zero, anchor.velocity);
            Assert.Equal(1f, anchor.slackTime);
        }

        [Fact]
        public void TautLinkStrikesEnemiesOnItsCurveEveryQuarterSecond()
        {
            // The taut link 0-12 hangs 3.6 m deep; (4.8, -3.456) is where its second and third segments meet.
            Game game = new Game("player=0,0,0", "player=12,0,0", "player=17,0,0",
                "enemy=4.8,-3.456,0", "enemy=6,2,0", "enemy=6,-3.6,0", "enemy=6,-3.6,0,0", "enemy=14.5,-6.5,0");
            // 3.456 = 4 × 3.6 × 0.4 × 0.6, the depth at 4.8 m along the link. Of the five enemies
            // only the first can be struck: (6, 2) is above the curve, the fourth starts at 0
            // health, and the last hangs at the middle of the slack 12–17 link, about 6.5 m down.
            game.players[1].damage = 20f;
            game.players[1].crit = 100f;
            // On the player team, the third enemy is no target even though it sits on the curve.
            game.enemies[2].GetComponent<HurtBox>().teamIndex = TeamIndex.Player;

            Step(1);
            // The second end strikes first, a crit: 20 x 1.5 x 0.25 x 2.
            Assert.Equal(new[] { 85f, 100f, 100f, 0f, 100f }, game.enemies.Select(enemy => enemy.health));
            Assert.Equal(2, game.events.onHitCalls);
            // Twelve more steps are 0.24 s, still under the quarter second.
            Step(12);
            Assert.Equal(85f, game.enemies[0].health);
            Step(1);
            // The thirteenth step brings a strike at the default damage of 12 without a crit: 12 ×
            // 1.5 × 0.25 = 4.5.
            Assert.Equal(80.5f, game.enemies[0].health);
        }

        [Theory]
        [InlineData("DamagePerSecond = 0", 100f, 0)]
        [InlineData("ProcCoefficient = 0", 95.5f, 0)]
        public void ClotheslineSettingsTurnOffTheDamageOrTheItemEffects(string setting, float health, int onHitCalls)
        {
            Configure("[Clothesline]\n" + setting + "\n");
            // The enemy hangs at the middle of the taut link, 3.6 m down. A strike there takes
            // 4.5, so 95.5 shows the damage still lands when only the item effects are off.
            Game game = new Game("player=0,0,0", "player=12,0,0", "enemy=6,-3.6,0");
            Step(1);
            Assert.Equal(health, game.enemies[0].health);
            Assert.Equal(onHitCalls, game.events.onHitCalls);
        }

        [Fact]
        public void EachLinkIsDrawnAsASaggingCurveColouredByTensionAndSpareLinesHide()
        {
            // The link 0–7 is half taut and sags. The link 7–21 is exactly 14 m, at full tension
            // with no sag.
            Game game = new Game("player=0,0,0", "player=7,0,0", "player=21,0,0");
            Step(1);
            LineRenderer[] lines = Shown();
            Assert.Equal(2, lines.Length);
            Assert.Equal(20, lines[0].positionCount);
            Assert.Equal(0.35f, lines[0].startWidth);
            Assert.Equal(ChainKey, lines[0].sharedMaterial.name);
            // Point 10 of 20 lies at t = 10/19 along the curve.
            Assert.Equal(-ChainMath.SagAt(ChainMath.Sag(7f, 14f), 10f / 19f), lines[0].GetPosition(10).y, 4);
            Assert.Equal(Color.white, lines[0].startColor);
            Assert.Equal(0.35f, lines[1].endColor.g, 4);
            Assert.Equal(0f, lines[1].GetPosition(10).y);

            // With the third player dead, only the 0–7 link remains and the spare renderer hides.
            game.players[2].healthComponent.health = 0f;
            Step(1);
            Assert.Single(Shown());
        }

        [Fact]
        public void MissingChainAssetFallsBackToTheRopeThenToSpritesDefaultWithAWarning()
        {
            // The catalog is shared static data, so it is copied first and restored in finally,
            // even when an assertion fails.
            Dictionary<object, Object> catalog = new Dictionary<object, Object>(Addressables.catalog);
            try
            {
                Addressables.catalog.Remove(ChainKey);
                new Game("player=0,0,0", "player=7,0,0");
                Step(1);
                Assert.Equal(RopeKey, Shown().Single().sharedMaterial.name);
                // Clears the first game's objects so that the second game's line is the only one
                // shown.
                Dispose();

                Addressables.catalog.Clear();
                new Game("player=0,0,0", "player=7,0,0");
                Step(1);
                Assert.Equal("Sprites/Default", Shown().Single().sharedMaterial.shader.name);
                Assert.Contains("[Warning:ChainGang] No chain material found", output.ToString());
            }
            finally
            {
                foreach (KeyValuePair<object, Object> asset in catalog)
                    Addressables.catalog[asset.Key] = asset.Value;
            }
        }

        [Fact]
        public void RunEndEmptiesTheChainAndHidesEveryLine()
        {
            Game game = new Game("player=0,0,0", "player=7,0,0");
            Step(1);
            // Ending the run hides every line at once, and a later step without a run draws none
            // again.
            Object.Destroy(game.run);
            Assert.Empty(Shown());
            Step(1);
            Assert.Empty(Shown());
        }

        [Fact]
        public void DisabledChainNeitherAnnouncesPullsStrikesNorDraws()
        {
            Configure("[Chain]\nEnabled = false\n");
            // Nothing moves, although 18 m apart gives the same 4 m excess that pulls in the
            // stretched-link test. The enemy halfway along the link also keeps its health.
            Game game = new Game("player=0,0,0", "player=18,0,0", "enemy=9,0,0");
            Step(60);
            Assert.Equal("", output.ToString());
            Assert.Equal(18f, game.players[1].corePosition.x);
            Assert.Equal(100f, game.enemies[0].health);
            Assert.Empty(Shown());
        }
    }
}
