using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ChainGang
{
    /// Whatever happens to the player's body, the chain reaches it without touching the body.
    public class ChainAnchor : MonoBehaviour
    {
        public Vector3 velocity;
        /// <summary>
        /// A freshly added anchor starts with one second of slack, so a player who just spawned is
        /// not yanked at once.
        /// </summary>
        public float slackTime = 1f;

        private Vector3 lastPosition;
        private bool hasLastPosition;

        void FixedUpdate()
        {
            Vector3 position = transform.position;
            float deltaTime = Time.fixedDeltaTime;

            if (slackTime > 0f)
                slackTime -= deltaTime;

            if (hasLastPosition)
            {
                // A character body is also moved by its particles and grounding - his joint follows him smoothly enough
                float step = (position - lastPosition).magnitude;

                // The threshold is 200 m/s, for example more than 4 m in a 0.02 s step.
                if (ChainMath.IsTeleport(step, deltaTime))
                {
                    // The game teleported the body - the joint may not carry that speed into the chain
                    velocity = Vector3.zero;
                    slackTime = ChainMath.SlackAfterTeleport;
                }
                else
                {
                    // Slight smoothing: a single frame's jolt may nudge the player for as long
                    velocity = Vector3.Lerp(velocity, (position - lastPosition) / deltaTime, 0.35f);
                }
            }

            // This is updated after a teleport too, so the next step measures from the new
            // position.
            lastPosition = position;
            hasLastPosition = true;
        }
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ChainGangPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ror2.chaingang";
        public const string PluginName = "ChainGang";
        public const string PluginVersion = "1.0.0";

        private const string ChainMaterialKey = "RoR2/Base/Gravekeeper/matGravekeeperHookChain.mat";
        private const string RopeMaterialKey = "RoR2/Base/Loader/matLoaderHookRope.mat";

        private const int LinePoints = 20;
        private const float ClotheslineInterval = 0.25f;
        private const float ClotheslineRadius = 0.6f;
        private const int ClotheslineSegments = 5;

        // The store is ordered by each player's network id so that every copy of the mod agrees
        private struct ChainMember
        {
            public uint order;
            public CharacterBody body;
            public ChainAnchor anchor;
        }

        /// <summary>
        /// Cached once so that Sort does not allocate a new delegate every fixed step.
        /// </summary>
        private static readonly Comparison<ChainMember> byOrder = CompareOrder;

        private ConfigEntry<bool> chainEnabled;
        private ConfigEntry<float> chainLength;
        private ConfigEntry<float> pullStrength;
        private ConfigEntry<float> clotheslineDamage;
        private ConfigEntry<float> clotheslineProc;
        private ConfigEntry<float> chainWidth;

        private readonly List<ChainMember> members = new List<ChainMember>();
        private readonly List<LineRenderer> lines = new List<LineRenderer>();
        private readonly Collider[] overlapBuffer = new Collider[128];
        private readonly HashSet<HealthComponent> struck = new HashSet<HealthComponent>();
        private readonly Vector3[] linePositions = new Vector3[LinePoints];

        private Material chainMaterial;
        private bool materialRequested;
        private float clotheslineTimer;
        private int clotheslineTicks;

        private void Awake()
        {
            chainEnabled = Config.Bind("Chain", "Enabled", true, "Chains every living player to the next one.");
            chainLength = Config.Bind("Chain", "Length", 14.0f,
                new ConfigDescription("Chain length between two players in meters. Every player should use the same value.",
                    new AcceptableValueRange<float>(4.0f, 60.0f)));
            pullStrength = Config.Bind("Chain", "PullStrength", 1.0f,
                new ConfigDescription("Multiplier for how hard a stretched chain pulls.",
                    new AcceptableValueRange<float>(0.25f, 3.0f)));
            clotheslineDamage = Config.Bind("Clothesline", "DamagePerSecond", 1.5f,
                new ConfigDescription("Damage per second a taut chain deals to enemies touching it, as a multiple of the damage of the player holding it. 0 turns it off. Host only.",
                    new AcceptableValueRange<float>(0.0f, 20.0f)));
            clotheslineProc = Config.Bind("Clothesline", "ProcCoefficient", 0.2f,
                new ConfigDescription("Proc coefficient of each chain hit. 0 means the chain never triggers item effects. Host only.",
                    new AcceptableValueRange<float>(0.0f, 1.0f)));
            chainWidth = Config.Bind("Visuals", "Width", 0.35f,
                new ConfigDescription("Width of the drawn chain in meters.",
                    new AcceptableValueRange<float>(0.05f, 2.0f)));

            // Each of these subscriptions is removed in OnDestroy.
            RoR2Application.onFixedUpdate += FixedTick;
            RoR2Application.onLateUpdate += LateTick;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }

        private void OnDestroy()
        {
            RoR2Application.onFixedUpdate -= FixedTick;
            RoR2Application.onLateUpdate -= LateTick;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
        }

        private static int CompareOrder(ChainMember a, ChainMember b)
        {
            return a.order.CompareTo(b.order);
        }

        private void OnRunStart(Run run)
        {
            if (chainEnabled.Value)
                Chat.AddMessage(string.Format("<color=#c9ced6>ChainGang:</color> chain length {0:0.#} m", chainLength.Value));
        }

        private void OnRunDestroy(Run run)
        {
            // Clears the chain and hides all pooled lines when the run ends.
            members.Clear();
            HideLinesFrom(0);
        }

        private void CollectMembers()
        {
            members.Clear();

            foreach (PlayerCharacterMasterController controller in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = controller.master;
                if (!master)
                    continue;

                CharacterBody body = master.GetBody();
                // Bodies riding a vehicle or already dead are left out, and their neighbours link
                // past them.
                if (!body || body.currentVehicle)
                    continue;

                HealthComponent health = body.healthComponent;
                if (!health || !health.alive)
                    continue;

                ChainMember member;
                // The master's network id is the same on every machine, which gives every copy the
                // same neighbour order.
                member.order = master.netId.Value;
                member.body = body;
                member.anchor = body.GetComponent<ChainAnchor>();
                if (!member.anchor)
                    member.anchor = body.gameObject.AddComponent<ChainAnchor>();

                members.Add(member);
            }

            members.Sort(byOrder);
        }

        // The simulation - the game also acts on players it does not own itself
        private void FixedTick()
        {
            if (!chainEnabled.Value || !Run.instance)
            {
                // Emptying the members here also makes LateTick hide every line.
                members.Clear();
                return;
            }

            CollectMembers();

            float deltaTime = Time.fixedDeltaTime;

            for (int i = 0; i < members.Count; i++)
            {
                CharacterBody body = members[i].body;
                // Each machine pulls only the bodies it controls. The others take their positions
                // over the network.
                if (!body.hasEffectiveAuthority)
                    continue;

                // Network clients get their movement from network messages and server corrections -
                // rootMotion added to them has no effect
                CharacterMotor motor = body.characterMotor;
                if (!motor)
                    continue;

                // Inner players are pulled by both neighbours, the previous one first. The two
                // ends are pulled by one neighbour each.
                if (i > 0)
                    Pull(members[i], motor, members[i - 1], deltaTime);
                if (i < members.Count - 1)
                    Pull(members[i], motor, members[i + 1], deltaTime);
            }

            // Damage is dealt only on the server. Clients just draw the chain.
            if (NetworkServer.active)
                Clothesline(deltaTime);
        }

        // Where along the chain it hangs - the same point as the part we are drawn at
        private static Vector3 PointOnChain(Vector3 start, Vector3 end, float sag, float t)
        {
            Vector3 position = Vector3.Lerp(start, end, t);
            position.y -= ChainMath.SagAt(sag, t);
            return position;
        }

        private void Pull(ChainMember self, CharacterMotor motor, ChainMember other, float deltaTime)
        {
            // While either end is in its post-teleport or newly added slack, this link does not
            // pull.
            if (self.anchor.slackTime > 0f || other.anchor.slackTime > 0f)
                return;

            Vector3 delta = other.body.corePosition - self.body.corePosition;
            float distance = delta.magnitude;
            float excess = distance - chainLength.Value;
            if (excess <= 0f)
                return;

            // Excess is positive here, so distance exceeds the configured length and the division
            // is not by zero.
            Vector3 direction = delta / distance;
            float strength = pullStrength.Value;

            // Out of what is beyond the chain - everything beyond it does not stretch anymore
            motor.rootMotion += direction * ChainMath.HardPullStep(excess, deltaTime);

            if (motor.isGrounded)
            {
                if (!ChainMath.ShouldLiftOff(excess, direction.y))
                {
                    // Otherwise the floor friction cancels the pull; rootMotion is where the game
                    // gives our pull to characters, velocity is reset every frame while grounded
                    Vector3 flat = new Vector3(direction.x, 0f, direction.z);
                    motor.rootMotion += flat * (ChainMath.GroundDragSpeed(excess, strength) * deltaTime);
                    // A grounded player who is not lifted gets only the drag and the hard step,
                    // not the spring below.
                    return;
                }

                // Higher up the chain pull out of the ground
                motor.Motor.ForceUnground(0.1f);
                // This keeps any faster upward speed and only raises a slower one to 6 m/s.
                motor.velocity.y = Mathf.Max(motor.velocity.y, ChainMath.LiftSpeed);
            }

            // A safety net against running away next to the drag above and the hard step;
            // it is too weak on its own to stop the chase, and must not grow with the
            // stiffness slider since at high values it launches the players straight up
            Vector3 otherVelocity = other.anchor.velocity;
            // Positive while this player moves away from the other. It uses the motor velocity for
            // this player and the smoothed anchor velocity for the other.
            float separatingSpeed = Vector3.Dot(motor.velocity - otherVelocity, -direction);
            motor.velocity += direction * (ChainMath.SpringAcceleration(excess, separatingSpeed, strength) * deltaTime);
        }

        // A taut chain is swung by whoever holds it - its hitbox is simply the facing
        // direction from the middle out, and it hits at most once roughly every 0.25 s.
        private void Clothesline(float deltaTime)
        {
            float multiplier = clotheslineDamage.Value;
            // With the multiplier at 0, the timer is not advanced, so the first tick after
            // re-enabling strikes at once.
            if (multiplier <= 0f)
                return;

            clotheslineTimer -= deltaTime;
            if (clotheslineTimer > 0f)
                return;
            // The timer is reset rather than carried over, so a long frame never yields two
            // strikes.
            clotheslineTimer = ClotheslineInterval;
            clotheslineTicks++;

            float length = chainLength.Value;
            int layerMask = LayerIndex.entityPrecise.mask;

            for (int i = 0; i < members.Count - 1; i++)
            {
                CharacterBody first = members[i].body;
                CharacterBody second = members[i + 1].body;

                Vector3 start = first.corePosition;
                Vector3 end = second.corePosition;
                float distance = Vector3.Distance(start, end);
                if (!ChainMath.IsTaut(distance, length))
                    continue;

                // Neighbours trade the strike - an enemy caught between two chains is not hammered twice as fast
                CharacterBody attacker = ((clotheslineTicks + i) & 1) == 0 ? first : second;

                float sag = ChainMath.Sag(distance, length);
                // Cleared per link, so an enemy spanning several of the five segments is hit once
                // per link per tick. A second link can still hit it in the same tick.
                struck.Clear();

                // The chain is hit in short segments following where it hangs, so enemies in the
                // sag of the worst stretch are not missed either
                Vector3 previous = start;
                for (int segment = 1; segment <= ClotheslineSegments; segment++)
                {
                    Vector3 next = PointOnChain(start, end, sag, segment / (float)ClotheslineSegments);
                    // At most 128 colliders per segment are counted, and any beyond that are not
                    // struck.
                    int hits = Physics.OverlapCapsuleNonAlloc(previous, next, ClotheslineRadius, overlapBuffer, layerMask);
                    StrikeHits(attacker, hits, multiplier);
                    previous = next;
                }
            }
        }

        private void StrikeHits(CharacterBody attacker, int hits, float coefficient)
        {
            for (int j = 0; j < hits; j++)
            {
                HurtBox hurtBox = overlapBuffer[j].GetComponent<HurtBox>();
                if (!hurtBox || hurtBox.teamIndex == TeamIndex.Player)
                    continue;

                HealthComponent health = hurtBox.healthComponent;
                if (!health || !health.alive || !struck.Add(health))
                    continue;

                Strike(attacker, health, hurtBox.transform.position, coefficient);
            }
        }

        private void Strike(CharacterBody attacker, HealthComponent victim, Vector3 position, float coefficient)
        {
            DamageInfo info = new DamageInfo();
            // The damage per hit is scaled by the 0.25 s interval, so four hits a second add up to
            // the multiplier. Damage 12 at multiplier 1.5 gives 4.5 per hit and 18 per second.
            info.damage = attacker.damage * coefficient * ClotheslineInterval;
            info.crit = attacker.RollCrit();
            info.attacker = attacker.gameObject;
            info.inflictor = attacker.gameObject;
            info.position = position;
            info.force = Vector3.zero;
            info.procCoefficient = clotheslineProc.Value;
            info.damageType = DamageType.Generic;
            info.damageColorIndex = DamageColorIndex.Bleed;

            victim.TakeDamage(info);

            GlobalEventManager global = GlobalEventManager.instance;
            // With a proc coefficient of 0, item on-hit effects are not triggered at all.
            if (global && info.procCoefficient > 0f)
            {
                global.OnHitEnemy(info, victim.gameObject);
                global.OnHitAll(info, victim.gameObject);
            }
        }

        private void LateTick()
        {
            int used = 0;
            float length = chainLength.Value;
            float width = chainWidth.Value;

            for (int i = 0; i < members.Count - 1; i++)
            {
                CharacterBody first = members[i].body;
                CharacterBody second = members[i + 1].body;
                // This uses the members from the last fixed step, whose bodies may have been
                // destroyed since.
                if (!first || !second)
                    continue;

                DrawLink(LineAt(used), first.corePosition, second.corePosition, length, width);
                used++;
            }

            // Pooled lines beyond this frame's links stay alive but hidden.
            HideLinesFrom(used);
        }

        private void DrawLink(LineRenderer line, Vector3 start, Vector3 end, float length, float width)
        {
            float distance = Vector3.Distance(start, end);
            float sag = ChainMath.Sag(distance, length);

            for (int i = 0; i < LinePoints; i++)
                linePositions[i] = PointOnChain(start, end, sag, i / (float)(LinePoints - 1));

            // Glows red once it only just blocks
            Color color = Color.Lerp(Color.white, new Color(1.0f, 0.35f, 0.3f),
                Mathf.InverseLerp(ChainMath.TautFraction, 1.0f, ChainMath.Tension(distance, length)));

            // The colour above is white up to a tension of 0.6 and full red at 1. At length 14, an
            // 11.2 m gap gives 0.8, which is halfway.
            line.startColor = color;
            line.endColor = color;
            line.startWidth = width;
            line.endWidth = width;
            line.SetPositions(linePositions);
            line.enabled = true;
        }

        private LineRenderer LineAt(int index)
        {
            while (lines.Count <= index)
                lines.Add(CreateLine());

            return lines[index];
        }

        private LineRenderer CreateLine()
        {
            GameObject holder = new GameObject("ChainGangLink");
            // Lines are reused across stage loads instead of being rebuilt.
            Object.DontDestroyOnLoad(holder);

            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = LinePoints;
            line.textureMode = LineTextureMode.Tile;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = ChainMaterial();
            line.enabled = false;

            return line;
        }

        private void HideLinesFrom(int index)
        {
            for (int i = index; i < lines.Count; i++)
            {
                if (lines[i])
                    lines[i].enabled = false;
            }
        }

        // Loaded lazily - assets are not available while the game is still starting
        private Material ChainMaterial()
        {
            if (materialRequested)
                return chainMaterial;

            // This is set before loading, so a failed lookup is not repeated for every new line.
            // The material can still end up null.
            materialRequested = true;
            chainMaterial = LoadMaterial(ChainMaterialKey);

            if (!chainMaterial)
                chainMaterial = LoadMaterial(RopeMaterialKey);

            if (!chainMaterial)
            {
                Logger.LogWarning("No chain material found in the game assets (RoR2/Base/Gravekeeper/matGravekeeperHookChain.mat, RoR2/Base/Loader/matLoaderHookRope.mat). The chain still pulls but is drawn without a texture.");
                Shader shader = Shader.Find("Sprites/Default");
                if (shader)
                    chainMaterial = new Material(shader);
            }

            return chainMaterial;
        }

        private Material LoadMaterial(string key)
        {
            try
            {
                // This blocks until the asset loads. A failed load is logged and treated as
                // absent.
                return Addressables.LoadAssetAsync<Material>(key).WaitForCompletion();
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not load " + key + ": " + exception.Message);
                return null;
            }
        }
    }

    /// The part of a stretched chain between two living players that shows the story.
    public static class ChainMath
    {
        /// How hard the chain pulls at full stretch - acceleration per meter of stretch.
        public const float Stiffness = 18.0f;

        /// Damping: the chain does not accelerate players apart.
        public const float Damping = 5.0f;

        /// At full stretch the chain no longer adds acceleration to a player
        /// running away from the other one.
        public const float RecoilFadeSpeed = 4.0f;

        /// The share of the pull that always remains.
        public const float MinRecoil = 0.1f;

        /// The chain cannot accelerate a player by more than this.
        public const float MaxAcceleration = 150.0f;

        /// Above this the chain no longer adds acceleration at all.
        public const float MaxApproachSpeed = 70.0f;

        /// Extra friction while on the ground. The spring alone cancels the game's
        /// ground friction over a single frame - proportional to the stretch so that
        /// jitter around the chain length stays small.
        public const float GroundDragPerMeter = 2.5f;

        /// The extra friction never exceeds this.
        public const float MaxGroundDrag = 30.0f;

        /// At this much stretch a player on the ground is absolutely clear of the
        /// surface - no hop, so that a player standing on the ground pulls the one
        /// trying to leave through the floor.
        public const float YankExcess = 5.0f;

        /// A smaller stretch pulls a grounded player upwards only when the chain
        /// slopes upwards - going from a platform lower to one higher would
        /// otherwise be impossible.
        public const float LiftExcess = 2.0f;

        /// Vertical component of the direction from which a small stretch pulls a
        /// grounded player upwards.
        public const float LiftSlope = 0.6f;

        /// Launch speed of a grounded player being pulled up the chain.
        public const float LiftSpeed = 6.0f;

        /// Stretch outside of which the chain always pulls - everything beyond the
        /// chain does not stretch any further, whether it is a person or a wall you
        /// ran into with all the flat ground between you.
        public const float HardStretch = 8.0f;

        /// The hard stop tops off the speed away from the other player, so that the
        /// pull is not cancelled on a street in a single frame.
        public const float MaxHardSpeed = 45.0f;

        /// A character body moving faster than this is teleported by the game itself.
        public const float TeleportSpeed = 200.0f;

        /// The chain holds off pulling for a moment after a teleport.
        public const float SlackAfterTeleport = 1.0f;

        /// Below this share of the chain length it is drawn without sag and taut.
        public const float TautFraction = 0.6f;

        /// Acceleration the chain adds to a player pulled beyond its chain length.
        ///
        /// separatingSpeed is the relative speed of the two players' joints, positive
        /// while they run apart. On a barrier the relative speed is close to zero -
        /// comparing against the game's speed caps and ground reaction would instead
        /// try to drag the player back at full strength.
        public static float SpringAcceleration(float excess, float separatingSpeed, float strength)
        {
            // Returns zero without stretch, or once the players already close at 70 m/s or more.
            if (excess <= 0f || -separatingSpeed >= MaxApproachSpeed)
                return 0f;

            // Front-loaded: the closer to the barrier, the stronger the pull - the game's
            // movement debt alone lets the player talk himself through to the end
            float approachSpeed = Math.Max(0f, -separatingSpeed);
            // The stiffness term shrinks as the players close in. Closing at 2 m/s halves it, and
            // closing at 4 m/s or faster leaves the 0.1 floor. The damping term only acts while
            // they separate.
            float fade = Math.Max(MinRecoil, 1f - approachSpeed / RecoilFadeSpeed);

            // Worked example at strength 1: an excess of 2 m with no relative motion gives 18 * 2
            // = 36 m/s². The same excess while separating at 10 m/s gives 36 + 50 = 86. The result
            // is capped at 150.
            float acceleration = strength * (Stiffness * excess * fade + Damping * Math.Max(0f, separatingSpeed));
            return Math.Min(acceleration, MaxAcceleration);
        }

        /// Extra friction for players standing on the ground while the chain is stretched.
        public static float GroundDragSpeed(float excess, float strength)
        {
            if (excess <= 0f)
                return 0f;

            // Strength 1 and 4 m of excess give 10 m/s. The 30 m/s cap is reached at 12 m of
            // excess.
            return Math.Min(strength * GroundDragPerMeter * excess, MaxGroundDrag);
        }

        /// Rootmotion that pulls a player beyond the hard stretch limit directly toward the other one.
        ///
        /// The soft spring does not manage this on a barrier: while stopped, a moving
        /// player's approach equals his own speed and he gets no acceleration at all.
        public static float HardPullStep(float excess, float deltaTime)
        {
            float hard = excess - HardStretch;
            if (hard <= 0f)
                return 0f;

            // Closes half of the excess beyond 8 m in one step, limited to 45 m/s. An excess of 10
            // gives 1 m. At a 0.02 s step the limit is 0.9 m.
            return Math.Min(hard * 0.5f, MaxHardSpeed * deltaTime);
        }

        public static bool IsTeleport(float movedDistance, float deltaTime)
        {
            return movedDistance > TeleportSpeed * deltaTime;
        }

        /// With this much stretch a grounded player is pulled up regardless of the direction.
        public static bool ShouldLiftOff(float excess, float directionY)
        {
            // More than 5 m of excess always lifts. More than 2 m lifts only when the chain points
            // steeply upward, with a direction y above 0.6.
            return excess > YankExcess || (excess > LiftExcess && directionY > LiftSlope);
        }

        public static bool IsTaut(float distance, float length)
        {
            // At length 14 the chain counts as taut from 8.4 m.
            return distance >= length * TautFraction;
        }

        /// 0 with plenty of slack, 1 at the full length.
        public static float Tension(float distance, float length)
        {
            // A non-positive length counts as fully stretched.
            if (length <= 0f)
                return 1f;

            return Math.Max(0f, Math.Min(1f, distance / length));
        }

        /// Sag of the chain in the middle - 0 once it is taut, growing as it slackens.
        public static float Sag(float distance, float length)
        {
            if (distance >= length)
                return 0f;

            // A chain of length L hung from ends d apart, treated as two straight halves, drops
            // 0.5 * sqrt(L² - d²). For L = 14, ends together drop 7 m and ends 8.4 m apart drop
            // 5.6 m.
            return 0.5f * (float)Math.Sqrt(length * length - distance * distance);
        }

        /// Offset of the chain below the straight line between its ends at point t of 0..1.
        public static float SagAt(float sag, float t)
        {
            // A parabola that is 0 at both ends and equals sag at t = 0.5, where 4 * 0.25 = 1.
            return sag * 4f * t * (1f - t);
        }
    }
}
