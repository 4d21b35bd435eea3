/*
 * Switches a light object on a ship on and off, and keeps every peer showing the same state. A use
 * sends the inverted effective state to the owner of the ZNetView. The owner writes it to the ZDO,
 * applies it with effects and broadcasts it. Receivers treat the broadcast value as pending for
 * ten seconds, so the half-second poll does not revert it before the ZDO catches up. Effects play
 * only for a real change applied from an RPC; polls and forced refreshes just set the object
 * active or inactive.
 */
using UnityEngine;

namespace TortaVel
{
    public sealed class ShipSwitch : MonoBehaviour, Hoverable, Interactable
    {
        private const string RpcRequest = "ShipyardLight_Request";
        private const string RpcApply = "ShipyardLight_Apply";
        private const float PendingTimeout = 10f;

        /// <summary>
        /// Hashed int ZDO key; a missing value reads as false, so the light starts off.
        /// </summary>
        private static readonly int ZdoKey = BrivovelHashCompat.StableHash("lightOn");
        public string m_name = "Ship Light";
        public ZNetView m_nview;
        public GameObject m_enabledObject;
        public EffectList m_activateEffect = new EffectList();
        public EffectList m_deactivateEffect = new EffectList();

        private bool m_initialized;
        /// <summary>
        /// Last applied state. When m_hasLast is false, nothing has been applied yet, so the next
        /// ApplyState counts as a change.
        /// </summary>
        private bool m_last;
        private bool m_hasLast;
        private bool m_pendingState;
        private bool m_hasPending;
        private float m_pendingUntil;

        private void Awake()
        {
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
            CancelInvoke(nameof(PollState));
            InvokeRepeating(nameof(PollState), 0.1f, 0.5f);
        }

        private void OnDisable()
        {
            CancelInvoke(nameof(PollState));
        }

        private void PollState()
        {
            RebindRuntimeReferences();
            TryInitialize();
            if (!m_initialized)
            {
                return;
            }

            bool target = ReadEffectiveState();
            ApplyState(target, effects: false);
        }

        /// <summary>
        /// Wires the switch from code. When a PrivateArea is given, its activate and deactivate
        /// effect lists are reused; otherwise the existing lists are kept.
        /// </summary>
        public void Configure(ZNetView nview, GameObject enabledObject, PrivateArea effectsSource)
        {
            m_nview = nview;
            m_enabledObject = enabledObject;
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
            if (m_nview == null)
            {
                Ship ship = GetComponentInParent<Ship>();
                if (ship != null)
                {
                    m_nview = ship.GetComponent<ZNetView>();
                }
            }

            if (m_enabledObject == null)
            {
                // Falls back to a child named _enabled when no object was assigned.
                Transform enabled = transform.Find("_enabled");
                if (enabled != null)
                {
                    m_enabledObject = enabled.gameObject;
                }
            }
        }

        /// <summary>
        /// Registers both handlers once, after the ZNetView is valid with a ZDO.
        /// </summary>
        private void TryInitialize()
        {
            if (m_initialized)
            {
                return;
            }

            RebindRuntimeReferences();
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null)
            {
                return;
            }

            m_nview.Register<bool>(RpcRequest, RPC_Request);
            m_nview.Register<bool>(RpcApply, RPC_Apply);
            m_initialized = true;
        }

        public string GetHoverName() => m_name;

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            // Reading the effective state here can also clear a pending state that has been
            // confirmed or has expired.
            bool enabled = ReadEffectiveState();
            return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (enabled ? "Disable" : "Enable"));
        }

        public bool Interact(Humanoid character, bool repeat, bool alt)
        {
            // Any non-null character can toggle the switch; held presses are ignored.
            if (repeat || character == null)
            {
                return false;
            }

            TryInitialize();
            if (!m_initialized)
            {
                return false;
            }

            // Inverting the effective state means quick repeated presses toggle from the pending
            // value, not from a ZDO value that may be stale.
            bool nextState = !ReadEffectiveState();
            m_nview.InvokeRPC(RpcRequest, nextState);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool IsEnabled() => ReadEffectiveState();

        /// <summary>
        /// Owner only: stores the new state, applies it with effects and broadcasts it to every
        /// peer.
        /// </summary>
        private void RPC_Request(long sender, bool enabled)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }

            m_nview.GetZDO().Set(ZdoKey, enabled);
            ApplyState(enabled, effects: true);
            m_nview.InvokeRPC(ZNetView.Everybody, RpcApply, enabled);
        }

        /// <summary>
        /// Marks the value as pending for PendingTimeout seconds and applies it. If the value
        /// matches the state already applied, no effect plays again, because ApplyState sees no
        /// change.
        /// </summary>
        private void RPC_Apply(long sender, bool enabled)
        {
            m_pendingState = enabled;
            m_hasPending = true;
            m_pendingUntil = Time.time + PendingTimeout;
            ApplyState(enabled, effects: true);
        }

        private bool ReadReplicatedState()
        {
            // False when there is no valid ZNetView or ZDO.
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZdoKey);
        }

        /// <summary>
        /// Returns the ZDO value unless a differing broadcast value is under ten seconds old;
        /// agreement or timeout clears the pending state. Example: a broadcast of true at time 30,
        /// while the ZDO reads false, gives true until 40.
        /// </summary>
        private bool ReadEffectiveState()
        {
            bool replicated = ReadReplicatedState();
            if (!m_hasPending)
            {
                return replicated;
            }

            if (replicated == m_pendingState)
            {
                m_hasPending = false;
                return replicated;
            }

            if (Time.time < m_pendingUntil)
            {
                return m_pendingState;
            }

            m_hasPending = false;
            return replicated;
        }

        private void ForceApplyCurrentState()
        {
            if (!m_initialized)
            {
                return;
            }

            // Clearing m_hasLast forces the object's active flag to be resynced, with effects left
            // off.
            m_hasLast = false;
            ApplyState(ReadEffectiveState(), effects: false);
        }

        private void ApplyState(bool enabled, bool effects)
        {
            // The change is judged before m_last is overwritten.
            bool changed = !m_hasLast || m_last != enabled;
            m_hasLast = true;
            m_last = enabled;

            // The active flag is corrected even when no change is detected, so the object always
            // matches the state.
            if (m_enabledObject != null && m_enabledObject.activeSelf != enabled)
            {
                m_enabledObject.SetActive(enabled);
            }

            if (changed && effects)
            {
                if (enabled)
                {
                    m_activateEffect.Create(transform.position, transform.rotation);
                }
                else
                {
                    m_deactivateEffect.Create(transform.position, transform.rotation);
                }
            }
        }
    }
}
