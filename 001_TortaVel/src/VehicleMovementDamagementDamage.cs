/*
 * Turns on a damage object while the ship's rigidbody moves faster than a threshold, but only on
 * the peer that owns the ZNetView; on every other peer it stays off.
 */
using UnityEngine;

namespace TortaVel
{
    public sealed class VehicleMovementDamagementDamage : MonoBehaviour
    {
        public GameObject m_runDamageObject;
        public float m_speedTreshold = 6f;

        private ZNetView m_nview;
        private Rigidbody m_body;

        /// <summary>
        /// Caches the ZNetView and Rigidbody from this object and hides the damage object; Awake
        /// calls it, and it can be called again later.
        /// </summary>
        public void setup()
        {
            m_nview = GetComponent<ZNetView>();
            m_body = GetComponent<Rigidbody>();
            if (m_runDamageObject != null)
            {
                m_runDamageObject.SetActive(false);
            }
        }

        private void Awake()
        {
            setup();
        }

        private void FixedUpdate()
        {
            if (m_runDamageObject == null)
            {
                return;
            }

            bool shouldRun = false;
            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_body != null)
            {
                // Compares squared values: a threshold of 6 gives 36, so 6.5 m/s (42.25) turns the
                // object on and 6 m/s does not.
                float speedSqr = m_speedTreshold * m_speedTreshold;
                shouldRun = m_body.linearVelocity.sqrMagnitude > speedSqr;
            }

            // Calls SetActive only when the wanted state differs from the current one.
            if (m_runDamageObject.activeSelf != shouldRun)
            {
                m_runDamageObject.SetActive(shouldRun);
            }
        }
    }
}
