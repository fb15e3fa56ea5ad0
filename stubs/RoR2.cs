// Stand-in for the game, which is not rebuilt here: a plain version of the game's classes on the engine stand-in,
// with only the members that the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onFixedUpdate;
        public static event Action onLateUpdate;

        private void FixedUpdate()
        {
            onFixedUpdate?.Invoke();
        }

        private void LateUpdate()
        {
            onLateUpdate?.Invoke();
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        private void Awake()
        {
            instance = this;
            onRunStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    public static class Chat
    {
        /// Writes the line as the chat box shows it, without its rich-text tags.
        public static void AddMessage(string message)
        {
            Console.WriteLine(Regex.Replace(message, "<[^>]*>", ""));
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void Awake()
        {
            instances.Add(this);
        }

        private void OnDestroy()
        {
            instances.Remove(this);
        }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        /// The body that the game's part gave this master.
        public CharacterBody body;

        public CharacterBody GetBody() => body;
    }

    public class CharacterBody : MonoBehaviour
    {
        private static readonly Random random = new Random();

        public Object currentVehicle;
        /// True for the bodies this machine owns.
        public bool hasEffectiveAuthority;
        public float damage;
        /// The chance of a critical hit in percent.
        public float crit;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public Vector3 corePosition => transform.position;

        public bool RollCrit() => random.NextDouble() * 100.0 < crit;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;

        public bool alive => health > 0f;

        /// A critical hit does twice the damage.
        public void TakeDamage(DamageInfo damageInfo)
        {
            health -= damageInfo.crit ? damageInfo.damage * 2f : damageInfo.damage;
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 rootMotion;
        public Vector3 velocity;
        public readonly KinematicCharacterMotor Motor = new KinematicCharacterMotor();

        public bool isGrounded => Motor.isStableOnGround;

        /// Moves the body by its velocity and root motion. The ground's friction stops a grounded body.
        private void FixedUpdate()
        {
            transform.position += velocity * Time.fixedDeltaTime + rootMotion;
            rootMotion = Vector3.zero;
            if (isGrounded)
                velocity = Vector3.zero;
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public TeamIndex teamIndex;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
    }

    public enum TeamIndex
    {
        Player,
        Monster
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 14 };

        public int intVal;

        public int mask => 1 << intVal;
    }

    public enum DamageType
    {
        Generic
    }

    public enum DamageColorIndex
    {
        Bleed
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
    }

    /// Stands for the items' on-hit effects: it counts the calls.
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }

        public int onHitCalls;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            onHitCalls++;
        }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
            onHitCalls++;
        }
    }
}
