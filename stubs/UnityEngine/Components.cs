// Plain stand-in of Unity's UnityEngine for building and running TortaVel here, not Unity's code.
using System;
using System.Collections;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb) StandIn.Refresh(mb);
            }
        }

        public bool isActiveAndEnabled => m_enabled && !destroyed && !(go is null) && go.IsLive;
    }

    /// <summary>Gets Awake/OnEnable/Start/Update/FixedUpdate/OnDisable/OnDestroy by reflection from StandIn.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool onEnabled;
        internal bool started;
        internal bool startQueued;

        public void Invoke(string methodName, float time) { StandIn.AddInvoke(this, methodName, time, 0f, false); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { StandIn.AddInvoke(this, methodName, time, repeatRate, true); }
        public void CancelInvoke(string methodName) { StandIn.CancelInvokes(this, methodName); }

        /// <summary>Runs the routine's first segment at once; the rest is resumed by StandIn.Advance.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go is null || !go.IsLive)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return StandIn.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>Creates the object and calls its Awake, as Unity does.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake is sent here. Unity also calls OnEnable on a ScriptableObject when it is
            // created.
            StandIn.Send(so, "Awake");
            return so;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal long resumeStep;
        internal double resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        FreezePositionX = 2,
        FreezePositionZ = 8,
        FreezeRotationZ = 64
    }

    public class Rigidbody : Component
    {
        public RigidbodyConstraints constraints { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public bool automaticCenterOfMass { get; set; } = true;
        public bool automaticInertiaTensor { get; set; } = true;
        public bool useGravity { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>Plain: the collider's transform position.</summary>
        public Vector3 ClosestPoint(Vector3 position) { return transform.position; }
    }

    public class Light : Behaviour
    {
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Both setters ignore their arguments in this stub, unlike Unity's Animator, which stores
        /// the value for its state machine.
        /// </summary>
        public void SetBool(string name, bool value) { }
        public void SetFloat(string name, float value) { }
    }

    public struct ClothSkinningCoefficient
    {
        public float maxDistance;
    }

    public class Cloth : Component
    {
        private ClothSkinningCoefficient[] m_coefficients = new ClothSkinningCoefficient[0];
        private Vector3[] m_vertices = new Vector3[0];

        public bool enabled { get; set; } = true;

        public ClothSkinningCoefficient[] coefficients
        {
            get => (ClothSkinningCoefficient[])m_coefficients.Clone();
            set => m_coefficients = value == null ? new ClothSkinningCoefficient[0] : (ClothSkinningCoefficient[])value.Clone();
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
}
