/*
 * Lets a nearby player cycle a ship's shield pieces through a fixed number of styles, and keeps
 * every peer showing the same style. A use sends the next style to the owner of the ZNetView. The
 * owner clamps it, stores it in the ZDO, applies it and broadcasts it. Each receiver treats the
 * broadcast value as pending for ten seconds, so the half-second poll does not flip back to an
 * older ZDO value before replication arrives. Applying a style calls Setup on every ItemStyle
 * below this object, and is skipped when that style is already applied. RPC handlers register only
 * once the ZNetView is valid with a ZDO, so setup is retried from every lifecycle hook and from
 * the poll.
 */
using System;
using UnityEngine;

namespace TortaVel
{
    public sealed class ShieldPainter : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// This ZDO key is a string, and the rename and light parts hash theirs through
        /// BrivovelHashCompat, so the two kinds of key must not be mixed up.
        /// </summary>
        private const string ZdoKeyStyle = "shieldStyle";
        /// <summary>
        /// Sent by the interacting client to the owner, carrying the requested style index.
        /// </summary>
        private const string RpcRequest = "ShipyardShield_RequestStyle";
        /// <summary>
        /// Broadcast by the owner to every peer after it has written the new style to the ZDO.
        /// </summary>
        private const string RpcApply = "ShipyardShield_ApplyStyle";
        /// <summary>
        /// Seconds during which a broadcast style overrides a ZDO value that still disagrees with
        /// it.
        /// </summary>
        private const float PendingTimeout = 10f;

        public ZNetView m_nview;
        public Ship m_ship;
        /// <summary>
        /// Number of styles to cycle through; ClampStyle and Interact treat values below 1 as 1.
        /// </summary>
        public int shieldStyles = 3;

        private string m_name = "Paint Shields";
        private float m_useDistance = 5f;
        private ItemStyle[] m_itemStyles;
        private Collider[] m_interactionColliders;
        private int m_currentStyle;
        /// <summary>
        /// -1 means nothing is applied yet, so the next ApplyStyle is never skipped, because
        /// clamped styles are always at least 0.
        /// </summary>
        private int m_lastAppliedStyle = -1;
        private bool m_initialized;
        /// <summary>
        /// Pending style from the last RpcApply, with the time at which it stops overriding the
        /// ZDO; see ReadEffectiveStyle.
        /// </summary>
        private bool m_hasPending;
        private int m_pendingStyle;
        private float m_pendingUntil;

        private void Awake()
        {
            // Early attempt only: initialization stays off until the ZNetView is valid with a ZDO,
            // so Start, OnEnable and PollState try again.
            RebindRuntimeReferences();
            CacheStyles();
            TryInitialize();
        }

        private void Start()
        {
            RebindRuntimeReferences();
            CacheStyles();
            TryInitialize();
            // Resets the applied-style cache, so the children are set up even if the same index
            // was applied before.
            ForceApplyCurrentStyle();
        }

        private void OnEnable()
        {
            RebindRuntimeReferences();
            CacheStyles();
            TryInitialize();
            ForceApplyCurrentStyle();
            // Cancelling first stops repeated enables from stacking several polls; polling starts
            // after 0.1 s and repeats every 0.5 s.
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
            CacheStyles();
            TryInitialize();
            if (!m_initialized)
            {
                return;
            }

            // Picks up ZDO changes that arrived without an RPC reaching this peer, and applies
            // them without effects.
            int targetStyle = ReadEffectiveStyle();
            ApplyStyle(targetStyle, allowEffects: false);
        }

        /// <summary>
        /// Sets the painter up from code: the ZNetView comes from the given ship, and a style count
        /// of 0 or less becomes 1.
        /// </summary>
        public void Configure(Ship ship, int styleCount)
        {
            m_ship = ship;
            m_nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            shieldStyles = Mathf.Max(1, styleCount);

            RebindRuntimeReferences();
            CacheStyles();
            TryInitialize();
            ForceApplyCurrentStyle();
        }

        /// <summary>
        /// Fills only missing references, so values set by Configure or in the inspector are kept.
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
        }

        /// <summary>
        /// Registers both RPC handlers once; m_initialized stops later calls from registering them
        /// again.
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

            m_nview.Register<int>(RpcRequest, RPC_Request);
            m_nview.Register<int>(RpcApply, RPC_Apply);
            m_initialized = true;
        }

        /// <summary>
        /// Rescans ItemStyle children, inactive ones included. If the set changed in count, order
        /// or identity, colliders are rescanned too, and m_lastAppliedStyle is reset so the next
        /// ApplyStyle sets up the new children.
        /// </summary>
        private void CacheStyles()
        {
            ItemStyle[] resolved = GetComponentsInChildren<ItemStyle>(true);
            bool changed = !SameStyleSet(m_itemStyles, resolved);
            m_itemStyles = resolved ?? Array.Empty<ItemStyle>();

            if (changed || m_interactionColliders == null)
            {
                m_interactionColliders = GetComponentsInChildren<Collider>(true) ?? Array.Empty<Collider>();
            }

            if (changed)
            {
                m_lastAppliedStyle = -1;
            }
        }

        /// <summary>
        /// Compares by reference at each position; a null array counts as empty, so null and an
        /// empty array are equal.
        /// </summary>
        private static bool SameStyleSet(ItemStyle[] left, ItemStyle[] right)
        {
            int leftCount = left != null ? left.Length : 0;
            int rightCount = right != null ? right.Length : 0;
            if (leftCount != rightCount)
            {
                return false;
            }

            for (int i = 0; i < leftCount; i++)
            {
                if (!ReferenceEquals(left[i], right[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's first press counts, and only within the reach that
            // InUseDistance measures.
            if (hold || user != Player.m_localPlayer || !InUseDistance(user))
            {
                return false;
            }

            CacheStyles();
            TryInitialize();
            if (!m_initialized)
            {
                return false;
            }

            // Steps from the effective style, so a quick second press advances from the pending
            // value. With 3 styles, style 2 wraps to (2 + 1) % 3 = 0.
            int nextStyle = (ReadEffectiveStyle() + 1) % Mathf.Max(1, shieldStyles);
            // Sent to the owner, which alone writes the ZDO.
            m_nview.InvokeRPC(RpcRequest, nextStyle);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !InUseDistance(player))
            {
                return string.Empty;
            }

            return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use ");
        }

        public string GetHoverName() => m_name;

        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Within reach if any active ItemStyle's position, or the closest point of any enabled
        /// active collider, lies within m_useDistance. With 5, that means a squared distance of at
        /// most 25.
        /// </summary>
        public bool InUseDistance(Humanoid human)
        {
            if (human == null)
            {
                return false;
            }

            // Retries the scan when nothing is cached yet, because hover can call this before any
            // poll has run.
            if (m_itemStyles == null || m_itemStyles.Length == 0)
            {
                CacheStyles();
            }

            Vector3 humanPosition = human.transform.position;
            float maxSqrDistance = m_useDistance * m_useDistance;
            bool foundAny = false;

            if (m_itemStyles != null)
            {
                for (int i = 0; i < m_itemStyles.Length; i++)
                {
                    ItemStyle itemStyle = m_itemStyles[i];
                    if (itemStyle == null || !itemStyle.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    foundAny = true;
                    float sqrDistance = (humanPosition - itemStyle.transform.position).sqrMagnitude;
                    if (sqrDistance <= maxSqrDistance)
                    {
                        return true;
                    }
                }
            }

            if (m_interactionColliders != null)
            {
                for (int i = 0; i < m_interactionColliders.Length; i++)
                {
                    Collider col = m_interactionColliders[i];
                    if (col == null || !col.enabled || !col.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    foundAny = true;
                    Vector3 closest = col.ClosestPoint(humanPosition);
                    float sqrDistance = (humanPosition - closest).sqrMagnitude;
                    if (sqrDistance <= maxSqrDistance)
                    {
                        return true;
                    }
                }
            }

            // Fallback only when this component has no active style or collider subobjects.
            return !foundAny && (humanPosition - transform.position).sqrMagnitude <= maxSqrDistance;
        }

        /// <summary>
        /// Runs only on the owner: it clamps the request, stores it, applies it locally, then
        /// broadcasts it so every peer applies it at once.
        /// </summary>
        private void RPC_Request(long sender, int style)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }

            style = ClampStyle(style);
            m_nview.GetZDO().Set(ZdoKeyStyle, style);
            // Refreshes the children first, so a changed set of styled objects is reset and then
            // set up.
            CacheStyles();
            ApplyStyle(style, allowEffects: true);
            m_nview.InvokeRPC(ZNetView.Everybody, RpcApply, style);
        }

        /// <summary>
        /// Every peer records the received style as pending for PendingTimeout seconds before
        /// applying it, so polls keep showing it while the ZDO may still hold the old value.
        /// </summary>
        private void RPC_Apply(long sender, int style)
        {
            style = ClampStyle(style);
            m_pendingStyle = style;
            m_hasPending = true;
            m_pendingUntil = Time.time + PendingTimeout;
            CacheStyles();
            ApplyStyle(style, allowEffects: true);
        }

        private int ReadReplicatedStyle()
        {
            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
            {
                // A missing key reads as 0, and stored values are clamped to the current style
                // count.
                return ClampStyle(m_nview.GetZDO().GetInt(ZdoKeyStyle, 0));
            }

            return 0;
        }

        /// <summary>
        /// Returns the ZDO value unless a broadcast style is pending. If the ZDO matches it, the
        /// pending state clears. If it differs, the pending style wins until the timeout, then the
        /// ZDO is used. Example: RpcApply with 1 at time 50 while the ZDO reads 0 gives 1 until 60,
        /// and 0 after that if the ZDO never changed.
        /// </summary>
        private int ReadEffectiveStyle()
        {
            int replicated = ReadReplicatedStyle();
            if (!m_hasPending)
            {
                return replicated;
            }

            if (replicated == m_pendingStyle)
            {
                m_hasPending = false;
                return replicated;
            }

            if (Time.time < m_pendingUntil)
            {
                return m_pendingStyle;
            }

            m_hasPending = false;
            return replicated;
        }

        private int ClampStyle(int style)
        {
            // Range is 0 to shieldStyles - 1, with at least one style. With 3 styles, 5 becomes 2
            // and -1 becomes 0; with 0 styles, everything becomes 0.
            return Mathf.Clamp(style, 0, Mathf.Max(1, shieldStyles) - 1);
        }

        private void ForceApplyCurrentStyle()
        {
            if (!m_initialized)
            {
                return;
            }

            m_lastAppliedStyle = -1;
            ApplyStyle(ReadEffectiveStyle(), allowEffects: false);
        }

        /// <summary>
        /// Skips all work when the clamped style is already applied; otherwise passes the style to
        /// Setup on every cached ItemStyle and records it.
        /// </summary>
        private void ApplyStyle(int style, bool allowEffects)
        {
            style = ClampStyle(style);
            if (m_lastAppliedStyle == style)
            {
                return;
            }

            if (m_itemStyles == null || m_itemStyles.Length == 0)
            {
                CacheStyles();
            }

            if (m_itemStyles != null)
            {
                foreach (ItemStyle itemStyle in m_itemStyles)
                {
                    if (itemStyle != null)
                    {
                        itemStyle.Setup(style);
                    }
                }
            }

            m_currentStyle = style;
            m_lastAppliedStyle = style;
        }
    }
}
