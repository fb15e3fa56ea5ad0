// The start: does the loader's part (it adds the plug-in to a GameObject) and the game's part (a run with the
// players and enemies given on the command line), steps the engine and prints what came of it.
//   dotnet run --project example -- [frames=N] [client] player=X,Y,Z[,air][,dead][,vehicle][,remote] ... enemy=X,Y,Z[,HEALTH] ...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ChainGang.Example
{
    /// <summary>
    /// Builds the scene the plug-in runs in and keeps what Main and the tests read back. That is
    /// the event manager's hit count, the plug-in and run to destroy, and every player body and
    /// enemy health in the order given.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// Main steps this many frames. A frames=N argument replaces it, and the last such argument
        /// wins.
        /// </summary>
        public readonly int frames = 100;
        public readonly GlobalEventManager events;
        public readonly ChainGangPlugin plugin;
        public readonly Run run;
        public readonly List<CharacterBody> players = new List<CharacterBody>();
        public readonly List<HealthComponent> enemies = new List<HealthComponent>();

        public Game(params string[] args)
        {
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            events = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            bool client = args.Contains("client");
            NetworkServer.active = !client;
            // The plug-in is added before the Run so it is already listening when the run starts;
            // a new Game announces the chain length without a single step.
            plugin = new GameObject("BepInEx_Manager").AddComponent<ChainGangPlugin>();
            run = new GameObject("Run").AddComponent<Run>();

            foreach (string arg in args)
            {
                // Takes everything after the first '=' and splits it on commas, so
                // enemy=6,-3.6,0,0 gives 6, -3.6, 0, 0. For client, IndexOf gives −1, so the whole
                // word is kept and matches no branch.
                string[] value = arg.Substring(arg.IndexOf('=') + 1).Split(',');
                if (arg.StartsWith("frames="))
                    frames = int.Parse(value[0]);
                else if (arg.StartsWith("player="))
                {
                    GameObject masterObject = new GameObject("Master");
                    CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
                    masterObject.AddComponent<PlayerCharacterMasterController>();

                    GameObject bodyObject = new GameObject("Body");
                    bodyObject.transform.position = Position(value);
                    master.body = bodyObject.AddComponent<CharacterBody>();
                    master.body.damage = 12f;
                    // Remote bodies never have authority. On a client only the first player listed
                    // does, because players is still empty when it is added. On the server every
                    // non-remote body has authority.
                    master.body.hasEffectiveAuthority = !value.Contains("remote") && (!client || players.Count == 0);
                    if (value.Contains("vehicle"))
                        master.body.currentVehicle = new GameObject("Vehicle");
                    bodyObject.AddComponent<HealthComponent>().health = value.Contains("dead") ? 0f : 100f;
                    bodyObject.AddComponent<CharacterMotor>().Motor.isStableOnGround = !value.Contains("air");
                    players.Add(master.body);
                }
                else if (arg.StartsWith("enemy="))
                {
                    GameObject enemy = new GameObject("Enemy") { layer = LayerIndex.entityPrecise.intVal };
                    enemy.transform.position = Position(value);
                    HealthComponent health = enemy.AddComponent<HealthComponent>();
                    // An optional fourth field sets the starting health, so enemy=6,-3.6,0,0
                    // starts dead. Invariant culture keeps '.' as the decimal point whatever the
                    // machine's locale.
                    health.health = value.Length > 3 ? float.Parse(value[3], CultureInfo.InvariantCulture) : 100f;
                    enemy.AddComponent<HurtBox>().teamIndex = TeamIndex.Monster;
                    enemy.AddComponent<Collider>();
                    enemies.Add(health);
                }
            }
        }

        private static Vector3 Position(string[] value)
        {
            // Only the first three fields are read, so flags after them are ignored. Fewer than
            // three numbers ends in an IndexOutOfRangeException, and a field that is not a number
            // ends in a FormatException.
            float[] xyz = value.Take(3).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(xyz[0], xyz[1], xyz[2]);
        }

        public static void Main(string[] args)
        {
            Game game = new Game(args);
            for (int i = 0; i < game.frames; i++)
                Engine.Step();

            for (int i = 0; i < game.players.Count; i++)
                Console.WriteLine("player {0} at {1}", i + 1, game.players[i].corePosition);
            LineRenderer[] lines = Object.FindObjectsOfType<LineRenderer>();
            for (int i = 0; i < lines.Length; i++)
                Console.WriteLine("line {0}: {1}, width {2}, {3}, middle point {4}", i + 1, lines[i].enabled ? "shown" : "hidden",
                    lines[i].startWidth, lines[i].startColor, lines[i].GetPosition(lines[i].positionCount / 2));
            for (int i = 0; i < game.enemies.Count; i++)
                Console.WriteLine("enemy {0} health {1}", i + 1, game.enemies[i].health);
            Console.WriteLine("item on-hit calls: {0}", game.events.onHitCalls);

            // The run ends before the plug-in is destroyed, so the plug-in still hears the run
            // end. The count below reads the same renderers afterwards and shows how many it left
            // visible.
            Object.Destroy(game.run);
            Console.WriteLine("run ended: {0} lines shown", lines.Count(line => line.enabled));
            Object.Destroy(game.plugin);
        }
    }
}
