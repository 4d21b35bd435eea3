/*
 * Lets the local player cycle a ship's shield style by interacting with it. The chosen index is
 * stored in the ship's ZDO under "shieldStyle" and pushed to every ItemStyle child through Setup.
 * Interact sends a request RPC, and the receiver acts on it only if it owns the net view. The
 * owner writes the ZDO, applies the style and broadcasts an apply RPC. Receivers hold the
 * broadcast value as pending for up to PendingTimeout seconds, so the visuals don't revert before
 * the ZDO replicates. Update polls every half second, and the RPCs are registered on the first
 * lifecycle hook or poll that finds a valid net view.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
namespace TortaVel;

public sealed class ShieldPainter : MonoBehaviour, Interactable, Hoverable
{
    private const string ZdoKeyStyle = "shieldStyle";
    private const string RpcRequest = "ShipyardShield_RequestStyle";
    private const string RpcApply = "ShipyardShield_ApplyStyle";
    /// <summary>
    /// How many seconds a broadcast style overrides the replicated ZDO value.
    /// </summary>
    private const float PendingTimeout = 10f;

    /// <summary>
    /// Valid indices run from 0 to shieldStyles - 1; a value below 1 is treated as 1 wherever it is
    /// read.
    /// </summary>
    public int shieldStyles = 3;

    public ZNetView m_nview;
    public Ship m_ship;

    private string m_name = "Paint Shields";
    private float m_useDistance = 5f;

    private ItemStyle[]? m_itemStyles;
    private int m_currentStyle;
    private bool m_initialized;

    private bool m_hasPending;
    private int m_pendingStyle;
    private float m_pendingUntil;

    private float m_nextPoll;
    /// <summary>
    /// A value of -1 means no style is recorded, which forces the next ApplyStyle to run.
    /// </summary>
    private int m_lastAppliedStyle = -1;

    private void Awake()
    {
        RebindRuntimeReferences();
        TryInitialize();
    }

    private void Start()
    {
        RebindRuntimeReferences();
        TryInitialize();
        ForceApplyCurrentStyle();
    }

    private void OnEnable()
    {
        RebindRuntimeReferences();
        TryInitialize();
        ForceApplyCurrentStyle();
        // The first poll comes 0.1 s after enabling, then every 0.5 s.
        m_nextPoll = Time.time + 0.1f;
    }

    private void Update()
    {
        if (Time.time < m_nextPoll)
        {
            return;
        }

        m_nextPoll = Time.time + 0.5f;

        RebindRuntimeReferences();
        TryInitialize();

        if (m_initialized)
        {
            ApplyStyle(ReadEffectiveStyle(), allowEffects: false);
        }
    }

    public void Configure(Ship ship, int styleCount)
    {
        m_ship = ship;
        // A null ship leaves m_nview null, and RebindRuntimeReferences then falls back to a parent
        // Ship lookup.
        m_nview = ship != null ? ship.GetComponent<ZNetView>() : null;
        shieldStyles = Mathf.Max(1, styleCount);

        RebindRuntimeReferences();
        TryInitialize();
        ForceApplyCurrentStyle();
    }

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

        // The ItemStyle list is refetched, inactive children included, on every rebind, which
        // covers each poll.
        CacheStyles();
    }

    private void TryInitialize()
    {
        // The guard keeps the two RPC handlers from being registered more than once per component.
        if (m_initialized)
        {
            return;
        }

        RebindRuntimeReferences();

        // Stays uninitialized until the net view is valid and has a ZDO; each later hook, poll or
        // interaction retries.
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null)
        {
            return;
        }

        m_nview.Register<int>(RpcRequest, RPC_Request);
        m_nview.Register<int>(RpcApply, RPC_Apply);
        m_initialized = true;
    }

    private void CacheStyles()
    {
        m_itemStyles = GetComponentsInChildren<ItemStyle>(true);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Rejects hold presses, anyone other than the local player, and users 5 units away or
        // farther.
        if (hold || user != Player.m_localPlayer || !InUseDistance(user))
        {
            return false;
        }

        TryInitialize();
        if (!m_initialized)
        {
            return false;
        }

        // Counts up from the effective style, so a pending value is included, and wraps around:
        // with 3 styles, 2 goes to 0.
        int nextStyle = (ReadEffectiveStyle() + 1) % Mathf.Max(1, shieldStyles);
        m_nview.InvokeRPC(RpcRequest, new object[] { nextStyle });
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use ");
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool InUseDistance(Humanoid human)
    {
        return human != null && Vector3.Distance(human.transform.position, base.transform.position) < m_useDistance;
    }

    private void RPC_Request(long sender, int style)
    {
        // Only the owner writes the ZDO, so other receivers ignore the request.
        if (!m_nview.IsOwner())
        {
            return;
        }

        style = ClampStyle(style);
        m_nview.GetZDO().Set(ZdoKeyStyle, style);
        ApplyStyle(style, allowEffects: true);
        // The owner receives this broadcast too; ApplyStyle then sees the same style and returns
        // early.
        m_nview.InvokeRPC(ZNetView.Everybody, RpcApply, new object[] { style });
    }

    private void RPC_Apply(long sender, int style)
    {
        style = ClampStyle(style);
        m_pendingStyle = style;
        m_hasPending = true;
        // The pending value covers the delay before the owner's ZDO write reaches this client.
        m_pendingUntil = Time.time + PendingTimeout;
        ApplyStyle(style, allowEffects: true);
    }

    private int ReadReplicatedStyle()
    {
        // A missing key reads as 0, and clamping bounds a stored index larger than the current
        // style count.
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null
            ? ClampStyle(m_nview.GetZDO().GetInt(ZdoKeyStyle, 0))
            : 0;
    }

    /// <summary>
    /// Returns the pending style only while it differs from the ZDO and the timeout hasn't passed.
    /// For example, with pending 2, replicated 1 and time left, it returns 2. Once the ZDO reads 2,
    /// or the time runs out, pending clears and the ZDO value is used.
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
        // With 3 styles the range is 0 to 2; with 0 or fewer styles every value clamps to 0.
        return Mathf.Clamp(style, 0, Mathf.Max(1, shieldStyles) - 1);
    }

    private void ForceApplyCurrentStyle()
    {
        if (!m_initialized)
        {
            return;
        }

        // Clearing the last-applied marker makes ApplyStyle reapply even an unchanged style, for
        // example after enabling.
        m_lastAppliedStyle = -1;
        ApplyStyle(ReadEffectiveStyle(), allowEffects: false);
    }

    private void ApplyStyle(int style, bool allowEffects)
    {
        style = ClampStyle(style);

        // Skips the Setup calls when the style hasn't changed, which keeps the half-second polling
        // cheap.
        if (m_lastAppliedStyle == style)
        {
            return;
        }

        // If the cache is empty, it is rebuilt before iterating over it.
        if (m_itemStyles == null || m_itemStyles.Length == 0)
        {
            CacheStyles();
        }

        foreach (ItemStyle itemStyle in m_itemStyles!)
        {
            if (itemStyle != null)
            {
                itemStyle.Setup(style);
            }
        }

        m_currentStyle = style;
        m_lastAppliedStyle = style;
    }
}
