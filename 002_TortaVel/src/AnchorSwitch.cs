/*
 * A ship-mounted switch that anchors the ship by adding X and Z position freezes to the ship's
 * rigidbody while enabled. The anchored flag lives as a bool in the ship's ZDO. Interact sends a
 * request RPC, and the owner writes the ZDO, applies the state and broadcasts an apply RPC to
 * every peer. Each receiver records the broadcast value as pending, which masks a not-yet-synced
 * ZDO value for up to ten seconds. Update polls twice a second, fills any missing references, and
 * reapplies the effective state so visuals and constraints follow the ZDO and ownership changes.
 */
using UnityEngine;

namespace TortaVel
{
    public sealed class AnchorSwitch : MonoBehaviour, Hoverable, Interactable
    {
        private const string ZdoKeyEnabled = "enabledAnchor";
        private const string RpcRequestState = "ShipyardAnchor_Request";
        private const string RpcApplyState = "ShipyardAnchor_Apply";
        /// <summary>
        /// Seconds a value received by RPC overrides the replicated ZDO value before that value is
        /// trusted again.
        /// </summary>
        private const float PendingTimeout = 10f;

        public ZNetView m_nview;
        public Ship m_ship;
        public GameObject m_disabled;
        public GameObject m_enabled;
        public string m_name = "Anchor";
        public EffectList m_activateEffect = new EffectList();
        public EffectList m_deactivateEffect = new EffectList();

        private Rigidbody m_body;
        /// <summary>
        /// Baseline constraints captured from the ship body. Pulling the anchor restores them, and
        /// dropping it adds freeze flags on top of them.
        /// </summary>
        private RigidbodyConstraints m_defaultConstraints;
        private bool m_constraintsCached;
        private bool m_initialized;
        private bool m_lastState;
        /// <summary>
        /// While false, the next ApplyState counts as a change even if the value matches
        /// m_lastState.
        /// </summary>
        private bool m_hasState;
        private bool m_pendingState;
        /// <summary>
        /// Set by RPC_ApplyState and cleared by ReadEffectiveState once the ZDO agrees or the
        /// timeout passes.
        /// </summary>
        private bool m_hasPending;
        private float m_pendingUntil;
        private float m_nextPoll;
        private bool m_lastOwner;

        private void Awake()
        {
            // References may not exist yet in Awake, so Start, OnEnable and Update repeat the same
            // binding and initialization.
            RebindRuntimeReferences();
            TryInitialize();
        }

        private void Start()
        {
            RebindRuntimeReferences();
            TryInitialize();
            ForceApplyCurrentState();
        }

        private void OnEnable()
        {
            RebindRuntimeReferences();
            TryInitialize();
            ForceApplyCurrentState();
            m_nextPoll = Time.time + 0.1f;
        }

        private void Update()
        {
            // Throttles polling to every 0.5 seconds; OnEnable schedules the first poll 0.1
            // seconds out.
            if (Time.time < m_nextPoll) return;
            m_nextPoll = Time.time + 0.5f;
            RebindRuntimeReferences();
            TryInitialize();
            if (!m_initialized) return;

            bool isOwner = m_nview.IsOwner();
            // Clearing m_hasState on an ownership flip makes the following apply fresh.
            // Constraints are reassigned on every apply, so the new owner gains the freeze and a
            // former owner returns to defaults.
            if (isOwner != m_lastOwner)
            {
                m_lastOwner = isOwner;
                m_hasState = false;
            }
            ApplyState(ReadEffectiveState(), false);
        }

        public void Configure(Ship ship, GameObject enabledObject, GameObject disabledObject, PrivateArea effectsSource)
        {
            m_ship = ship;
            // The network view is taken from the ship, not this object, so the state is stored in
            // the ship's ZDO.
            m_nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            m_enabled = enabledObject;
            m_disabled = disabledObject;
            // Without an effects source, the effect lists keep their empty defaults.
            if (effectsSource != null)
            {
                m_activateEffect = effectsSource.m_activateEffect;
                m_deactivateEffect = effectsSource.m_deactivateEffect;
            }
            RebindRuntimeReferences();
            TryInitialize();
            ForceApplyCurrentState();
        }

        private void RebindRuntimeReferences()
        {
            // Each lookup fills only null fields, so values set by Configure or in the inspector
            // are kept.
            if (m_ship == null) m_ship = GetComponentInParent<Ship>();
            if (m_nview == null && m_ship != null) m_nview = m_ship.GetComponent<ZNetView>();
            if (m_body == null && m_ship != null) m_body = m_ship.GetComponent<Rigidbody>();
            if (m_enabled == null)
            {
                var t = transform.Find("_enabled");
                if (t != null) m_enabled = t.gameObject;
            }
            if (m_disabled == null)
            {
                var t = transform.Find("_disabled");
                if (t != null) m_disabled = t.gameObject;
            }
            // Captured only the first time a body is found, so freeze flags later added by
            // ApplyState never become the baseline.
            if (m_body != null && !m_constraintsCached)
            {
                m_defaultConstraints = m_body.constraints;
                m_constraintsCached = true;
            }
        }

        private void TryInitialize()
        {
            if (m_initialized) return;
            RebindRuntimeReferences();
            // Without a valid ZDO the switch stays uninitialized, and Update retries on each poll.
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null) return;

            // The m_initialized guard ensures these handlers are registered only once.
            m_nview.Register<bool>(RpcRequestState, RPC_RequestState);
            m_nview.Register<bool>(RpcApplyState, RPC_ApplyState);
            m_initialized = true;
            m_lastOwner = m_nview.IsOwner();
        }

        public string GetHoverName() => m_name;
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            // The prompt names the action that flips the state: anchored shows "Pull Anchor", free
            // shows "Drop Anchor".
            bool enabled = ReadEffectiveState();
            return Localization.instance.Localize(
                m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (enabled ? "Pull Anchor" : "Drop Anchor"));
        }

        public bool Interact(Humanoid character, bool repeat, bool alt)
        {
            // Held-key repeats are ignored so one press toggles once.
            if (repeat || character == null) return false;

            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;

            TryInitialize();
            if (!m_initialized) return false;

            // The request carries the inverse of the effective state, and only the owner's handler
            // acts on it.
            bool desired = !ReadEffectiveState();
            m_nview.InvokeRPC(RpcRequestState, desired);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public bool IsEnabled() => ReadEffectiveState();

        private void RPC_RequestState(long sender, bool enabled)
        {
            // Non-owners drop the request, so only the owner writes the ZDO.
            if (!m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(ZdoKeyEnabled, enabled);
            ApplyState(enabled, true);
            // The broadcast lets peers whose ZDO copy has not synced yet update visuals right away
            // through the pending value.
            m_nview.InvokeRPC(ZNetView.Everybody, RpcApplyState, enabled);
        }

        private void RPC_ApplyState(long sender, bool enabled)
        {
            m_pendingState = enabled;
            m_hasPending = true;
            m_pendingUntil = Time.time + PendingTimeout;
            ApplyState(enabled, true);
        }

        private bool ReadReplicatedState()
        {
            // Reads false when the view, its validity or its ZDO is missing, so the default is
            // unanchored.
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null &&
                   m_nview.GetZDO().GetBool(ZdoKeyEnabled, false);
        }

        private bool ReadEffectiveState()
        {
            bool replicated = ReadReplicatedState();
            // Example: pending true is set at t=100, valid until 110. At t=105 with the ZDO still
            // false, the result is true. At t=111 it is still false, so pending is cleared and
            // false is returned. If the ZDO reads true earlier, pending clears immediately.
            if (!m_hasPending) return replicated;
            if (replicated == m_pendingState) { m_hasPending = false; return replicated; }
            if (Time.time < m_pendingUntil) return m_pendingState;
            m_hasPending = false;
            return replicated;
        }

        private void ForceApplyCurrentState()
        {
            if (!m_initialized) return;
            // Clears the applied marker so visuals and constraints are set again; effects are off,
            // so no effect plays.
            m_hasState = false;
            ApplyState(ReadEffectiveState(), false);
        }

        private void ApplyState(bool enabled, bool effects)
        {
            bool changed = !m_hasState || m_lastState != enabled;
            m_hasState = true;
            m_lastState = enabled;

            if (m_enabled != null && m_enabled.activeSelf != enabled) m_enabled.SetActive(enabled);
            if (m_disabled != null && m_disabled.activeSelf == enabled) m_disabled.SetActive(!enabled);
            // Effects play only on a real transition requested with effects, which happens through
            // the RPC handlers.
            if (changed && effects)
            {
                if (enabled) m_activateEffect.Create(transform.position, transform.rotation);
                else m_deactivateEffect.Create(transform.position, transform.rotation);
            }

            if (m_body != null && m_constraintsCached && m_nview != null)
            {
                // Only the owner adds the X and Z freezes. Y and rotation stay as in the baseline,
                // and other peers keep the baseline.
                if (m_nview.IsOwner())
                {
                    m_body.constraints = enabled
                        ? m_defaultConstraints | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ
                        : m_defaultConstraints;
                }
                else
                {
                    m_body.constraints = m_defaultConstraints;
                }
            }
        }
    }
}
