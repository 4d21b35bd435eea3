// Plain stand-in of Valheim for building and running TortaVel here, not its code.
// Ships, wear and damage.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back }

    public float m_sailForceFactor = 0.1f;
    public float m_sailForceOffset;
    public float m_backwardForce = 0.5f;
    public float m_rudderSpeed = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_stearForce = 0.5f;
    public float m_dampingForward = 0.05f;
    public float m_dampingSideway = 0.05f;
    public float m_angularDamping = 0.05f;
    public float m_waterImpactDamage = 10f;
    public float m_upsideDownDmg = 20f;
    public bool m_ashlandsReady;
    public float m_ashDamageMsgTime = 10f;
    public GameObject m_ashdamageEffects;
    public GameObject m_sailObject;

    /// <summary>The speed setting, the rudder's target (-1..1) and its current position.</summary>
    public Speed m_speed = Speed.Stop;
    public float m_rudderValue;
    public float m_rudder;

    /// <summary>Stand-in's own: the rudder speed and backward force the last step used.</summary>
    public float m_lastRudderSpeedUsed;
    public float m_lastBackwardForceUsed;

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>
    /// One physics step: the rudder turns toward m_rudderValue at m_rudderSpeed per second, and
    /// going Back pushes the body backwards by m_backwardForce * dt.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        m_lastRudderSpeedUsed = m_rudderSpeed;
        m_lastBackwardForceUsed = m_backwardForce;

        float target = Math.Max(-1f, Math.Min(1f, m_rudderValue));
        float step = m_rudderSpeed * dt;
        if (Math.Abs(target - m_rudder) <= step) m_rudder = target;
        else m_rudder += Math.Sign(target - m_rudder) * step;

        Rigidbody body = GetComponent<Rigidbody>();
        if (m_speed == Speed.Back && body != null)
        {
            body.linearVelocity = body.linearVelocity - transform.forward * (m_backwardForce * dt);
        }
    }
}

public class WearNTear : MonoBehaviour
{
    public bool m_burnable = true;
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public HitData.DamageModifiers m_damages;
    [NonSerialized]
    public Action m_onDestroyed;
    [NonSerialized]
    public Action m_onDamaged;

    private bool m_destroyed;

    /// <summary>Raises m_onDestroyed, then destroys the object.</summary>
    public void Destroy()
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_onDestroyed?.Invoke();
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class HitData
{
    public enum HitType
    {
        Impact = 11, Boat = 17
    }

    public enum DamageModifier { Resistant = 1, VeryResistant = 5 }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
    }
}

public class ImpactEffect : MonoBehaviour
{
    public HitData.HitType m_hitType = HitData.HitType.Impact;
}
