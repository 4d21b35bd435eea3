/*
 * Drives an anchor toggle on a networked ship. A player's interaction sends a request RPC, and the
 * owner of the ship's network view writes the new flag into the ZDO, applies it locally and
 * broadcasts an apply RPC to every peer. Each peer then shows either the enabled or the disabled
 * child object and plays a one-shot effect when the state changes. Only on the owner does an
 * enabled state freeze the ship body's X and Z position. A value received by RPC overrides a
 * disagreeing ZDO for up to ten seconds, and a half-second poll re-reads the state and rebinds
 * references, so the switch recovers when ownership moves or parts appear late.
 */
using System;
using UnityEngine;

namespace TortaVel
{
    public sealed class AnchorSwitch : MonoBehaviour, Hoverable, Interactable
    {
        private const string RpcRequestState = "ShipyardAnchor_Request";
        private const string RpcApplyState = "ShipyardAnchor_Apply";
        /// <summary>
        /// Seconds that a value received through RPC_ApplyState overrides a disagreeing ZDO value
        /// in ReadEffectiveState; after that the replicated value wins again.
        /// </summary>
        private const float PendingTimeout = 10.0f;

        public ZNetView m_nview;
        public Ship m_ship;
        public GameObject m_disabled;
        public GameObject m_enabled;
        public String m_name = "Anchor";
        public EffectList m_activateEffect = new EffectList();
        public EffectList m_deactivateEffect = new EffectList();

        private Rigidbody m_body;
        /// <summary>
        /// Captured once, before ApplyState can freeze anything, so disabling can restore it;
        /// m_constraintsCached stops a later rebind from recapturing already frozen constraints as
        /// the default.
        /// </summary>
        private RigidbodyConstraints m_defaultConstraints;
        private bool m_constraintsCached;

        private static readonly int ZdoKeyEnabled = BrivovelHashCompat.StableHash("enabledAnchor");

        private bool m_initialized;
        /// <summary>
        /// With m_hasState, lets ApplyState tell a real change from a repeat; clearing m_hasState
        /// makes the next apply count as a change.
        /// </summary>
        private bool m_lastState;
        private bool m_hasState;

        private bool m_pendingState;
        private bool m_hasPending;
        private float m_pendingUntil;
        /// <summary>
        /// Ownership seen by the previous poll.
        /// </summary>
        private bool m_lastOwner;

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
            // Cancel first so re-enabling does not stack a second repeating poll; the first poll
            // runs after 0.1 s, then every 0.5 s.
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

            bool currentOwner = m_nview.IsOwner();
            // On an ownership change the last applied state is forgotten, so the next ApplyState
            // counts as a change.
            if (currentOwner != m_lastOwner)
            {
                m_lastOwner = currentOwner;
                m_hasState = false;
            }

            ApplyState(ReadEffectiveState(), false);
        }

        /// <summary>
        /// Sets the parts explicitly, takes the network view from the ship, borrows the effect
        /// lists from the given PrivateArea if present, then shows the current state without
        /// effects.
        /// </summary>
        public void Configure(Ship ship, GameObject enabledObject, GameObject disabledObject, PrivateArea effectsSource)
        {
            m_ship = ship;
            m_nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            m_enabled = enabledObject;
            m_disabled = disabledObject;

            if (effectsSource != null)
            {
                m_activateEffect = effectsSource.m_activateEffect;
                m_deactivateEffect = effectsSource.m_deactivateEffect;
            }

            RebindRuntimeReferences();
            TryInitialize();
            ForceApplyCurrentState();
        }

        /// <summary>
        /// Fills only references that are still null, so it can run repeatedly: ship from parents,
        /// view and body from the ship, visuals from the children "_enabled" and "_disabled".
        /// </summary>
        private void RebindRuntimeReferences()
        {
            if (m_ship == null)
            {
                m_ship = GetComponentInParent<Ship>();
            }

            if (m_nview == null && m_ship != null)
            {
                m_nview = m_ship.GetComponent<ZNetView>();
            }

            if (m_body == null && m_ship != null)
            {
                m_body = m_ship.GetComponent<Rigidbody>();
            }

            if (m_enabled == null)
            {
                Transform enabled = transform.Find("_enabled");
                if (enabled != null)
                {
                    m_enabled = enabled.gameObject;
                }
            }

            if (m_disabled == null)
            {
                Transform disabled = transform.Find("_disabled");
                if (disabled != null)
                {
                    m_disabled = disabled.gameObject;
                }
            }

            if (m_body != null && !m_constraintsCached)
            {
                m_defaultConstraints = m_body.constraints;
                m_constraintsCached = true;
            }
        }

        private void TryInitialize()
        {
            if (m_initialized)
            {
                return;
            }

            RebindRuntimeReferences();

            // Until the view is valid and has a ZDO, nothing is registered and callers that check
            // m_initialized return early; the flag keeps the handlers from being registered twice.
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null)
            {
                return;
            }

            m_nview.Register<bool>(RpcRequestState, RPC_RequestState);
            m_nview.Register<bool>(RpcApplyState, RPC_ApplyState);

            m_initialized = true;
            m_lastOwner = m_nview.IsOwner();
        }

        public string GetHoverName()
        {
            return m_name;
        }

        public float GetHoverOffset()
        {
            return 0.0f;
        }

        public string GetHoverText()
        {
            bool enabled = ReadEffectiveState();
            return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (enabled ? "Pull Anchor" : "Drop Anchor"));
        }

        public bool Interact(Humanoid character, bool repeat, bool alt)
        {
            // Held-use repeats are ignored, so one press toggles once.
            if (repeat || character == null)
            {
                return false;
            }

            TryInitialize();
            if (!m_initialized)
            {
                return false;
            }

            // Asks for the inverse of the effective state, so a second press during the pending
            // window builds on the value already shown; RPC_RequestState acts only on the owner.
            m_nview.InvokeRPC(RpcRequestState, new object[] { !ReadEffectiveState() });
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public bool IsEnabled()
        {
            return ReadEffectiveState();
        }

        private void RPC_RequestState(long sender, bool enabled)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }

            // The ZDO is written before broadcasting, so the replicated flag and the RPC carry the
            // same value. If the broadcast also reaches this peer, ApplyState sees no change and
            // plays no second effect.
            m_nview.GetZDO().Set(ZdoKeyEnabled, enabled);
            ApplyState(enabled, true);
            m_nview.InvokeRPC(ZNetView.Everybody, RpcApplyState, new object[] { enabled });
        }

        private void RPC_ApplyState(long sender, bool enabled)
        {
            // Keeps the broadcast value so a peer whose ZDO copy has not updated yet does not
            // revert on its next poll.
            m_pendingState = enabled;
            m_hasPending = true;
            m_pendingUntil = Time.time + PendingTimeout;
            ApplyState(enabled, true);
        }

        private bool ReadReplicatedState()
        {
            // A missing view or ZDO reads as false.
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZdoKeyEnabled, false);
        }

        /// <summary>
        /// Example: pending true set at time 100 while the ZDO still says false returns true at
        /// 105; if the ZDO turns true at 106, pending clears and true is returned; if it never
        /// changes, from 110 on pending is dropped and false is returned.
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

            // Forces the state to count as new while effects stay off, so visuals and constraints
            // resync silently.
            m_hasState = false;
            ApplyState(ReadEffectiveState(), false);
        }

        private void ApplyState(bool enabled, bool effects)
        {
            bool changed = !m_hasState || m_lastState != enabled;
            m_hasState = true;
            m_lastState = enabled;

            // Each object is toggled only when its active state differs, so repeated polls do not
            // call SetActive again.
            if (m_enabled != null && m_enabled.activeSelf != enabled)
            {
                m_enabled.SetActive(enabled);
            }

            if (m_disabled != null && m_disabled.activeSelf == enabled)
            {
                m_disabled.SetActive(!enabled);
            }

            if (changed && effects)
            {
                if (enabled)
                {
                    m_activateEffect.Create(transform.position, transform.rotation, null, 1f, -1);
                }
                else
                {
                    m_deactivateEffect.Create(transform.position, transform.rotation, null, 1f, -1);
                }
            }

            // The owner pins the body by adding X and Z position freezes to the default
            // constraints while enabled; non-owners always keep the defaults, so only the owner's
            // body is held in place.
            if (m_body != null && m_constraintsCached && m_nview != null)
            {
                if (m_nview.IsOwner())
                {
                    m_body.constraints = enabled
                        ? (m_defaultConstraints
                           | RigidbodyConstraints.FreezePositionX
                           | RigidbodyConstraints.FreezePositionZ)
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
