/*
 * Manages the shipyard upgrades of one networked ship. Functional upgrades switch on child objects
 * and add health, mass and damage-resistance bonuses. Decor upgrades swap the sail texture or the
 * Drakkar head model. Installed state is replicated as ZDO bools and ints, keyed through
 * ShipExtensionStateKeys. An install applies locally first, writes the ZDO when this client owns
 * it, then broadcasts an RPC so peers apply it and the owner persists it. Lifecycle hooks and a
 * periodic Reconcile replay the ZDO onto the visuals. Applied-state caches skip redundant work,
 * and a pending-decor map holds a fresh paint until the ZDO agrees.
 */
using UnityEngine;
using System.Collections.Generic;

namespace TortaVel;

[System.Serializable]
public sealed class ShipExtensionManager : MonoBehaviour
{
	/// <summary>
	/// RPC names used both when registering handlers in TryInitialize and when invoking them, so
	/// the two uses must stay identical.
	/// </summary>
	private const string RpcSetExtension = "ShipyardSetExtension";
	private const string RpcSetExtensionDecor = "ShipyardSetExtensionDecor";
	/// <summary>
	/// Sentinel for "no decor", used as the ZDO read fallback and as the cleared value of the
	/// applied sail and head caches; ApplySavedDecor stops when it resolves to this.
	/// </summary>
	private const int NoDecor = -1;
	/// <summary>
	/// Seconds during which a locally requested decor id wins over a different replicated value in
	/// ResolveDecorState.
	/// </summary>
	private const float DecorPendingTimeout = 10f;
	/// <summary>
	/// Period in seconds of the Reconcile poll started in OnEnable; the first call comes 0.1
	/// seconds after enabling.
	/// </summary>
	private const float ReconcileInterval = 1f;

	// Track installed upgrades so ApplyExtensionLocal skips redundant work but CAN replay the call after a network resync.
	private readonly HashSet<ShipExtension.ShipExtensionType> m_applied = new HashSet<ShipExtension.ShipExtensionType>();
	/// <summary>
	/// Decor ids last applied successfully on this client, compared in ApplySavedDecor so an
	/// unchanged value is not re-applied on every reconcile tick.
	/// </summary>
	private int m_appliedSail = NoDecor;
	private int m_appliedHead = NoDecor;
	/// <summary>
	/// Both pending maps are keyed by decor type and are always added and removed together; the
	/// second holds the Time.time deadline for the first.
	/// </summary>
	private readonly Dictionary<ShipExtension.ShipExtensionType, int> m_pendingDecor = new Dictionary<ShipExtension.ShipExtensionType, int>();
	private readonly Dictionary<ShipExtension.ShipExtensionType, float> m_pendingDecorUntil = new Dictionary<ShipExtension.ShipExtensionType, float>();
	/// <summary>
	/// Shared by every instance and keyed by the Ship component; stale entries are pruned lazily by
	/// TryGetActive.
	/// </summary>
	private static readonly Dictionary<Ship, ShipExtensionManager> ActiveManagers = new Dictionary<Ship, ShipExtensionManager>();
	/// <summary>
	/// The Head decor id is an index into this array, so reordering it changes which head a stored
	/// id selects.
	/// </summary>
	private static readonly string[] DrakkarHeadNames = new string[]
	{
		"skull_head",
		"carnyx_head",
		"dragon_head",
		"oseberg_head"
	};

	/// <summary>
	/// Component references that are filled from GetComponent when left unassigned.
	/// </summary>
	public ZNetView m_nview;
	public Piece m_piece;
	public WearNTear m_wearNtear;
	public Ship m_ship;

	/// <summary>
	/// Ship type that gates which upgrades CanApplyExtension allows and picks several bonus sizes.
	/// </summary>
	public ShipExtension.ShipType m_type;

	public EffectList m_activateEffect = new EffectList();
	public EffectList m_deactivateEffect = new EffectList();

	/// <summary>
	/// Upgrade catalogue searched by FindFunctionalExtension and FindDecorExtension and walked on
	/// destruction to drop materials.
	/// </summary>
	public List<ShipExtension> shipExtensions = new List<ShipExtension>();
	/// <summary>
	/// Sail textures indexed by the PaintOne decor id.
	/// </summary>
	public List<Texture> textures = new List<Texture>();
	public string currentHeadName = "skull_head";

	/// <summary>
	/// Child objects that the upgrades switch on; a null reference makes the matching upgrade
	/// unavailable.
	/// </summary>
	public GameObject nameplate;
	public GameObject sail;
	public GameObject customize;
	public GameObject roof;
	public GameObject lampheat;
	public GameObject ram;
	public GameObject shields;
	public GameObject lights;
	public GameObject anchor;
	public GameObject bag;
	public GameObject oars;
	public GameObject tent;
	public GameObject ropes;
	public GameObject armor;

	/// <summary>
	/// Per-upgrade bonuses that CalculateHealth adds to the configured base health and mass.
	/// </summary>
	private Rigidbody m_body;
	private int shieldHealth;
	private int tentHealth;
	private int ramHealth;
	private int armorHealth;
	private int supplyHealth;
	private int supply2Health;
	/// <summary>
	/// Base health and mass read from config; CalculateHealth does nothing until the flag below is
	/// set.
	/// </summary>
	private ShipStatSnapshot m_configuredBaseStats;
	private bool m_hasConfiguredBaseStats;
	/// <summary>
	/// Set only once the ZDO, Ship and WearNTear are available and the RPCs are registered.
	/// </summary>
	private bool m_initialized;
	/// <summary>
	/// Keeps the onDestroyed handler subscribed at most once and lets OnDestroy remove it.
	/// </summary>
	private bool m_destroyHooked;
	/// <summary>
	/// Holds the result of the last rebind attempt and is cleared on enable and disable, so each
	/// enable cycle rebinds again.
	/// </summary>
	private bool m_runtimeRebound;

	/// <summary>
	/// The ZNetView may have no ZDO yet at Awake; TryInitialize then returns without setting
	/// m_initialized and is retried from Start, OnEnable and Reconcile.
	/// </summary>
	private void Awake()
	{
		TryInitialize();
		TryRuntimeRebind();
	}

	/// <summary>
	/// Clearing the caches makes ApplySavedState replay every saved upgrade instead of trusting
	/// flags set earlier.
	/// </summary>
	private void Start()
	{
		TryInitialize();
		TryRuntimeRebind();
		InvalidateLocalVisualCache();
		ApplySavedState();
	}

	/// <summary>
	/// Unity calls OnEnable before Start, so this path also covers scene-loaded and reused
	/// instances before Start runs.
	/// </summary>
	private void OnEnable()
	{
		m_runtimeRebound = false;
		// Force re-apply: visual children may have been toggled off while the GameObject was inactive.
		InvalidateLocalVisualCache();
		TryInitialize();
		RegisterActiveShip();
		TryRuntimeRebind();
		ApplySavedState();

		// Ensure active boats are always tracked by station actions, including scene-loaded/reused instances.
		if (m_initialized && !ShipyardStation.m_ships.Contains(this))
			ShipyardStation.m_ships.Add(this);

		// Safety net: poll the ZDO state at a low rate so any divergence between replicated state
		// and local visuals self-heals within ~ReconcileInterval seconds.
		CancelInvoke(nameof(Reconcile));
		// CancelInvoke just before keeps repeated enables from stacking several Reconcile loops.
		InvokeRepeating(nameof(Reconcile), 0.1f, ReconcileInterval);
	}

	/// <summary>
	/// Undoes OnEnable: stops polling and removes this manager from both the static map and the
	/// station list.
	/// </summary>
	private void OnDisable()
	{
		CancelInvoke(nameof(Reconcile));
		m_runtimeRebound = false;
		UnregisterActiveShip();
		ShipyardStation.m_ships.Remove(this);
	}

	/// <summary>
	/// Each tick retries initialization and rebinding, so a ship whose ZDO arrives late becomes
	/// fully set up within one interval.
	/// </summary>
	private void Reconcile()
	{
		TryInitialize();
		TryRuntimeRebind();
		ApplySavedState();
	}

	/// <summary>
	/// Removes the destroy handler only if TryInitialize added it.
	/// </summary>
	private void OnDestroy()
	{
		UnregisterActiveShip();
		ShipyardStation.m_ships.Remove(this);
		if (m_destroyHooked && m_wearNtear != null)
		{
			m_wearNtear.m_onDestroyed -= OnShipDestroyed;
			m_destroyHooked = false;
		}
	}

	/// <summary>
	/// Clearing the base-stat flag forces the config to be reread for the new type; a null list
	/// becomes empty, so the catalogue lookups never see null.
	/// </summary>
	public void Configure(ShipExtension.ShipType type, List<ShipExtension> extensions)
	{
		m_type = type;
		shipExtensions = extensions ?? new List<ShipExtension>();
		m_hasConfiguredBaseStats = false;
		TryInitialize();
		RefreshConfiguredBaseStats();
		ApplySavedState();
	}

	/// <summary>
	/// Unlike the one-time read in TryInitialize, this reapplies config at any time and
	/// recalculates health, so installed bonuses stay on top of the new base. For example, a base
	/// of 1000 with shields installed at 300 gives 1300.
	/// </summary>
	internal void RefreshConfiguredBaseStats()
	{
		if (m_ship == null)
			m_ship = GetComponent<Ship>();
		if (m_wearNtear == null)
			m_wearNtear = GetComponent<WearNTear>();
		if (m_body == null)
			m_body = GetComponent<Rigidbody>();

		string boatName = ShipStatService.GetConfigName(m_type);
		if (m_ship != null && !string.IsNullOrEmpty(boatName) &&
			ShipStatService.TryApplyConfiguredBase(gameObject, boatName, out ShipStatSnapshot configuredBase))
		{
			m_configuredBaseStats = configuredBase;
			m_hasConfiguredBaseStats = true;
			CalculateHealth();
		}
	}

	/// <summary>
	/// Component lookups and registration run on every call until initialization succeeds;
	/// everything after the validity check runs only once.
	/// </summary>
	private void TryInitialize()
	{
		if (m_initialized)
			return;

		m_nview = m_nview != null ? m_nview : GetComponent<ZNetView>();
		m_piece = m_piece != null ? m_piece : GetComponent<Piece>();
		m_wearNtear = m_wearNtear != null ? m_wearNtear : GetComponent<WearNTear>();
		m_ship = m_ship != null ? m_ship : GetComponent<Ship>();
		m_body = m_body != null ? m_body : GetComponent<Rigidbody>();
		RegisterActiveShip();
		ApplyLocalHammerRemovalSetting();

		// Returns without setting m_initialized, so RPCs are not registered yet and later calls
		// try again.
		if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null || m_ship == null || m_wearNtear == null)
			return;

		if (!m_hasConfiguredBaseStats)
		{
			string boatName = ShipStatService.GetConfigName(m_type);
			if (!string.IsNullOrEmpty(boatName) &&
				ShipStatService.TryApplyConfiguredBase(gameObject, boatName, out ShipStatSnapshot configuredBase))
			{
				m_configuredBaseStats = configuredBase;
				m_hasConfiguredBaseStats = true;
			}
		}

		if (m_piece != null)
		{
			// Raises the piece's comfort to at least 1 and leaves higher values unchanged.
			m_piece.m_comfort = Mathf.Max(1, m_piece.m_comfort);
		}

		// These handlers let peers apply upgrades that another client broadcasts from
		// TryInstallFromShipyard.
		m_nview.Register<string>(ShipExtensionManager.RpcSetExtension, RPC_ShipyardSetExtension);
		m_nview.Register<string, int>(ShipExtensionManager.RpcSetExtensionDecor, RPC_ShipyardSetExtensionDecor);

		if (!m_destroyHooked)
		{
			m_wearNtear.m_onDestroyed += OnShipDestroyed;
			m_destroyHooked = true;
		}

		if (!ShipyardStation.m_ships.Contains(this))
			ShipyardStation.m_ships.Add(this);

		m_initialized = true;
	}

	/// <summary>
	/// Copies the current config value into Piece.m_canBeRemoved each time it is called.
	/// </summary>
	internal void ApplyLocalHammerRemovalSetting()
	{
		if (m_piece == null)
			m_piece = GetComponent<Piece>();
		if (m_piece != null)
			m_piece.m_canBeRemoved = ModConfig.IsHammerShipRemovalAllowed();
	}

	/// <summary>
	/// Runs at most once per enable cycle after the network is ready. The caches are cleared first
	/// so every upgrade is reapplied after a rebind. A failed rebind leaves the flag false and is
	/// retried on the next Reconcile.
	/// </summary>
	private void TryRuntimeRebind()
	{
		if (m_runtimeRebound || !IsNetworkReady())
			return;

		InvalidateLocalVisualCache();
		m_runtimeRebound = Launch.TryRebindShipInstance(this);
	}

	/// <summary>
	/// Touches only the local caches, never the ZDO, so the next ApplySavedState re-applies
	/// everything the ZDO marks as installed.
	/// </summary>
	private void InvalidateLocalVisualCache()
	{
		m_applied.Clear();
		m_appliedSail = NoDecor;
		m_appliedHead = NoDecor;
	}

	/// <summary>
	/// Only turns upgrades on: a false or missing ZDO flag never deactivates a visual. Decor is
	/// applied last, after the functional upgrades.
	/// </summary>
	private void ApplySavedState()
	{
		if (!m_initialized || !IsNetworkReady())
			return;
		ApplySavedBool(ShipExtension.ShipExtensionType.Health);
		ApplySavedBool(ShipExtension.ShipExtensionType.Oars);
		ApplySavedBool(ShipExtension.ShipExtensionType.Light);
		ApplySavedBool(ShipExtension.ShipExtensionType.Anchor);
		// Either the Inventory key or the ResistBlunt key means the barrel storage is installed;
		// both go through the ResistBlunt path, and the crates below are handled the same way.
		if (GetBool(ShipExtension.ShipExtensionType.Inventory) || GetBool(ShipExtension.ShipExtensionType.ResistBlunt))
			ApplyExtensionLocal(ShipExtension.ShipExtensionType.ResistBlunt, persist: false);
		if (GetBool(ShipExtension.ShipExtensionType.Inventory2) || GetBool(ShipExtension.ShipExtensionType.ResistSlash))
			ApplyExtensionLocal(ShipExtension.ShipExtensionType.ResistSlash, persist: false);
		ApplySavedBool(ShipExtension.ShipExtensionType.Shelter);
		ApplySavedBool(ShipExtension.ShipExtensionType.NamePlate);
		ApplySavedBool(ShipExtension.ShipExtensionType.Armor);
		ApplySavedBool(ShipExtension.ShipExtensionType.Ropes);
		ApplySavedBool(ShipExtension.ShipExtensionType.Ram);
		ApplySavedDecor(ShipExtension.ShipExtensionType.PaintOne);
		ApplySavedDecor(ShipExtension.ShipExtensionType.Head);
	}

	private void ApplySavedBool(ShipExtension.ShipExtensionType type)
	{
		if (GetBool(type))
			ApplyExtensionLocal(type, persist: false);
	}

	/// <summary>
	/// Example: the ZDO holds sail 2, nothing is pending and m_appliedSail is 2, so nothing
	/// happens; if the ZDO changes to 4, sail 4 is applied and cached.
	/// </summary>
	private void ApplySavedDecor(ShipExtension.ShipExtensionType type)
	{
		int replicated = GetInt(type, NoDecor);
		int resolved = ResolveDecorState(type, replicated);
		if (resolved == NoDecor)
			return;
		// Skip if already applied this exact decor — otherwise Reconcile every second would rebuild
		// the textures list and reset the sail shader each tick.
		if (type == ShipExtension.ShipExtensionType.PaintOne && resolved == m_appliedSail)
			return;
		if (type == ShipExtension.ShipExtensionType.Head && resolved == m_appliedHead)
			return;
		ApplyDecorLocal(type, resolved, persist: false);
	}

	// Optimistic decor resolution: the local client already shows the new pattern, but the server hasn't echoed
	// back yet. Keep applying the pending value locally until the replicated ZDO catches up (or we time out),
	// so we don't revert the freshly-painted sail back to the previous pattern.
	private int ResolveDecorState(ShipExtension.ShipExtensionType type, int replicated)
	{
		if (!m_pendingDecor.TryGetValue(type, out int pending))
			return replicated;

		if (replicated == pending)
		{
			m_pendingDecor.Remove(type);
			m_pendingDecorUntil.Remove(type);
			return replicated;
		}

		if (m_pendingDecorUntil.TryGetValue(type, out float until) && Time.time < until)
			return pending;

		m_pendingDecor.Remove(type);
		m_pendingDecorUntil.Remove(type);
		return replicated;
	}

	/// <summary>
	/// Returns false when not initialized, not networked, not allowed for this ship, a Ramp or
	/// Fishnet, or already installed in the ZDO. Otherwise it applies locally, writes the ZDO when
	/// owner, broadcasts, and resyncs.
	/// </summary>
	public bool TryInstallFromShipyard(ShipExtension extension)
	{
		TryInitialize();
		TryRuntimeRebind();
		if (!m_initialized || extension == null || !IsNetworkReady() || !CanApplyExtension(extension))
			return false;

		if (extension.type == ShipExtension.ShipExtensionType.Ramp || extension.type == ShipExtension.ShipExtensionType.Fishnet || IsInstalled(extension))
			return false;

		if (extension.type == ShipExtension.ShipExtensionType.PaintOne || extension.type == ShipExtension.ShipExtensionType.Head)
		{
			// The decor enum value doubles as the texture index for PaintOne and the
			// DrakkarHeadNames index for Head.
			int id = (int)extension.decorType;
			// Apply locally FIRST so the player sees the change immediately.
			bool applied = ApplyDecorLocal(extension.type, id, persist: false);
			if (!applied)
			{
				Debug.LogWarning($"[TortaVel] Failed to apply decor {extension.type} style={id} to {gameObject.name} (shipType={m_type}).");
				return false;
			}
			// Marks the id as pending so that Reconcile, which runs before the ZDO echo arrives,
			// does not revert the new look.
			m_pendingDecor[extension.type] = id;
			m_pendingDecorUntil[extension.type] = Time.time + DecorPendingTimeout;

			// Write the ZDO locally too when we own it — avoids relying on the RPC reaching us, and keeps the save file in sync.
			if (m_nview.IsOwner())
				SetInt(extension.type, id);

			m_nview.InvokeRPC(ZNetView.Everybody, RpcSetExtensionDecor, extension.type.ToString(), id);
		}
		else
		{
			bool applied = ApplyExtensionLocal(extension.type, persist: false);
			if (!applied)
			{
				return false;
			}
			// Same reasoning as above: flip the ZDO locally so visuals are correct even if the RPC is lost.
			if (m_nview.IsOwner())
				SetBool(extension.type, true);
			m_nview.InvokeRPC(ZNetView.Everybody, RpcSetExtension, extension.type.ToString());
		}

		// A final replay applies any remaining saved upgrades, such as the paired storage keys, on
		// this client as well.
		ApplySavedState();
		return true;
	}

	/// <summary>
	/// Every peer applies the visuals locally, but only the owner writes the ZDO. Unknown names and
	/// Ramp or Fishnet are ignored.
	/// </summary>
	private void RPC_ShipyardSetExtension(long sender, string extensionName)
	{
		if (!System.Enum.TryParse(extensionName, out ShipExtension.ShipExtensionType type))
			return;
		if (type == ShipExtension.ShipExtensionType.Ramp || type == ShipExtension.ShipExtensionType.Fishnet)
			return;
		if (m_nview != null && m_nview.IsOwner())
			SetBool(type, true);
		ApplyExtensionLocal(type, persist: false);
		ApplySavedState();
	}

	/// <summary>
	/// Only PaintOne and Head are accepted here; functional types sent to this RPC are ignored.
	/// </summary>
	private void RPC_ShipyardSetExtensionDecor(long sender, string extensionName, int id)
	{
		if (!System.Enum.TryParse(extensionName, out ShipExtension.ShipExtensionType type))
			return;
		if (type != ShipExtension.ShipExtensionType.PaintOne && type != ShipExtension.ShipExtensionType.Head)
			return;
		// Set the pending guard BEFORE any network resync can replay the old ZDO value.
		m_pendingDecor[type] = id;
		m_pendingDecorUntil[type] = Time.time + DecorPendingTimeout;
		if (m_nview != null && m_nview.IsOwner())
			SetInt(type, id);
		ApplyDecorLocal(type, id, persist: false);
		ApplySavedState();
	}

	/// <summary>
	/// Silently does nothing if the catalogue has no default entry for the type or the install is
	/// refused.
	/// </summary>
	public void SetExtension(ShipExtension.ShipExtensionType type)
	{
		ShipExtension extension = FindFunctionalExtension(type);
		if (extension != null)
			TryInstallFromShipyard(extension);
	}

	/// <summary>
	/// Looks up the catalogue entry whose decor value equals the id and installs it; an unparsable
	/// name or missing entry does nothing.
	/// </summary>
	public void SetExtensionDecor(string extensionName, int id)
	{
		if (!System.Enum.TryParse(extensionName, out ShipExtension.ShipExtensionType type))
			return;

		ShipExtension extension = FindDecorExtension(type, id);
		if (extension != null)
			TryInstallFromShipyard(extension);
	}

	/// <summary>
	/// Every call in this file passes persist false, so the callers write the ZDO instead. A true
	/// result means the visuals for the type are present.
	/// </summary>
	private bool ApplyExtensionLocal(ShipExtension.ShipExtensionType type, bool persist)
	{
		if (!m_initialized)
			TryInitialize();
		if (!m_initialized)
			return false;

		// Idempotency guard: a no-op replay (network resync, save-file restore, redundant RPC) returns early.
		// If the visuals were deactivated meanwhile, the applied-set flag is stale and the extension is re-applied.
		if (m_applied.Contains(type))
		{
			// Checks the real objects with activeSelf, so a cached type whose child was switched
			// off elsewhere is re-applied instead of skipped.
			if (IsLocalExtensionStateSatisfied(type))
			{
				if (persist) SetBool(type, true);
				return true;
			}
			// Visuals are stale or inactive — fall through to re-apply.
			m_applied.Remove(type);
		}

		bool applied;
		switch (type)
		{
			case ShipExtension.ShipExtensionType.NamePlate:
				applied = SetActive(nameplate, true);
				break;
			case ShipExtension.ShipExtensionType.Health:
				applied = ApplyShields();
				break;
			case ShipExtension.ShipExtensionType.Light:
				applied = ApplyLights();
				break;
			case ShipExtension.ShipExtensionType.Oars:
				applied = ApplyOars();
				break;
			case ShipExtension.ShipExtensionType.Inventory:
			case ShipExtension.ShipExtensionType.ResistBlunt:
				applied = ApplySupply(1);
				// The type is normalized so m_applied, and any persist write, always use the
				// Resist key for both storage aliases.
				type = ShipExtension.ShipExtensionType.ResistBlunt;
				break;
			case ShipExtension.ShipExtensionType.Inventory2:
			case ShipExtension.ShipExtensionType.ResistSlash:
				applied = ApplySupply(2);
				type = ShipExtension.ShipExtensionType.ResistSlash;
				break;
			case ShipExtension.ShipExtensionType.Shelter:
				applied = ApplyTent();
				break;
			case ShipExtension.ShipExtensionType.Anchor:
				applied = SetActive(anchor, true);
				break;
			case ShipExtension.ShipExtensionType.Ram:
				applied = ApplyRam();
				break;
			case ShipExtension.ShipExtensionType.Armor:
				applied = ApplyArmor();
				break;
			case ShipExtension.ShipExtensionType.Ropes:
				applied = ApplyRopes();
				break;
			case ShipExtension.ShipExtensionType.Ramp:
			case ShipExtension.ShipExtensionType.Fishnet:
				return false;
			default:
				return false;
		}

		// On failure nothing is cached, so the next Reconcile tries again.
		if (!applied)
		{
			return false;
		}
		m_applied.Add(type);
		if (persist) SetBool(type, true);
		return true;
	}

	/// <summary>
	/// Fails when the catalogue has no entry for this type and id, even if a texture or head exists
	/// for that id.
	/// </summary>
	private bool ApplyDecorLocal(ShipExtension.ShipExtensionType type, int id, bool persist)
	{
		ShipExtension extension = FindDecorExtension(type, id);
		if (extension == null)
			return false;

		// Decor extensions (sail/head visuals) are NOT sticky like functional extensions.
		// Always re-apply — the visual write is idempotent and a failed attempt
		// must remain retryable. Do not record them in m_applied.

		bool applied = false;
		if (type == ShipExtension.ShipExtensionType.PaintOne)
		{
			applied = SetSailPattern(id);
			if (applied) m_appliedSail = id;
		}
		else if (type == ShipExtension.ShipExtensionType.Head)
		{
			applied = SetVikingHead(id);
			if (applied) m_appliedHead = id;
		}

		if (applied && persist)
			SetInt(type, id);
		return applied;
	}

	/// <summary>
	/// Requiring the Default decor value picks the functional entry and skips decor variants that
	/// share a type.
	/// </summary>
	private ShipExtension FindFunctionalExtension(ShipExtension.ShipExtensionType type)
	{
		if (shipExtensions == null)
			return null;

		// Inventory/Inventory2 and ResistBlunt/ResistSlash are the same underlying storage upgrade.
		if (type == ShipExtension.ShipExtensionType.Inventory)
			type = ShipExtension.ShipExtensionType.ResistBlunt;
		else if (type == ShipExtension.ShipExtensionType.Inventory2)
			type = ShipExtension.ShipExtensionType.ResistSlash;

		return shipExtensions.Find(x => x != null && x.type == type && x.decorType == ShipExtension.ExtensionDecorType.Default);
	}

	/// <summary>
	/// Reads only the replicated ZDO, not the local visuals. An upgrade applied locally but not yet
	/// echoed counts as not installed. Ramp and Fishnet always report installed, so they can never
	/// be installed.
	/// </summary>
	public bool IsInstalled(ShipExtension extension)
	{
		if (extension == null || !IsNetworkReady())
			return false;
		if (extension.type == ShipExtension.ShipExtensionType.PaintOne || extension.type == ShipExtension.ShipExtensionType.Head)
			return GetInt(extension.type, NoDecor) == (int)extension.decorType;
		if (extension.type == ShipExtension.ShipExtensionType.ResistBlunt)
			return GetBool(ShipExtension.ShipExtensionType.ResistBlunt) || GetBool(ShipExtension.ShipExtensionType.Inventory);
		if (extension.type == ShipExtension.ShipExtensionType.ResistSlash)
			return GetBool(ShipExtension.ShipExtensionType.ResistSlash) || GetBool(ShipExtension.ShipExtensionType.Inventory2);
		if (extension.type == ShipExtension.ShipExtensionType.Ramp || extension.type == ShipExtension.ShipExtensionType.Fishnet)
			return true;
		return GetBool(extension.type);
	}

	/// <summary>
	/// Checks that the upgrade targets this ship type and that the child objects it needs exist.
	/// For example, Shelter on a Drakkar needs both customize and roof, while other types need
	/// tent.
	/// </summary>
	public bool CanApplyExtension(ShipExtension extension)
	{
		if (extension == null || extension.shipType != m_type)
			return false;

		switch (extension.type)
		{
			case ShipExtension.ShipExtensionType.NamePlate:
				return nameplate != null;
			case ShipExtension.ShipExtensionType.Health:
				return shields != null;
			case ShipExtension.ShipExtensionType.Light:
				return lights != null && (m_type != ShipExtension.ShipType.Drakkar || customize != null);
			case ShipExtension.ShipExtensionType.Oars:
				return oars != null && m_ship != null;
			case ShipExtension.ShipExtensionType.Inventory:
			case ShipExtension.ShipExtensionType.ResistBlunt:
				return bag != null || (m_type == ShipExtension.ShipType.Drakkar && customize != null);
			case ShipExtension.ShipExtensionType.Inventory2:
			case ShipExtension.ShipExtensionType.ResistSlash:
				return m_type == ShipExtension.ShipType.Drakkar && customize != null;
			case ShipExtension.ShipExtensionType.Shelter:
				return m_type == ShipExtension.ShipType.Drakkar ? customize != null && roof != null : tent != null;
			case ShipExtension.ShipExtensionType.Anchor:
				return anchor != null;
			case ShipExtension.ShipExtensionType.Ram:
				return m_type == ShipExtension.ShipType.Drakkar && ram != null;
			case ShipExtension.ShipExtensionType.Armor:
				return armor != null;
			case ShipExtension.ShipExtensionType.Ropes:
				return (m_type == ShipExtension.ShipType.Holk || m_type == ShipExtension.ShipType.AshlandsDrakkar) && ropes != null;
			case ShipExtension.ShipExtensionType.PaintOne:
				// The decor id must be a valid index into textures and point at a non-null
				// texture.
				return textures != null && (int)extension.decorType >= 0 && (int)extension.decorType < textures.Count && textures[(int)extension.decorType] != null;
			case ShipExtension.ShipExtensionType.Head:
				return m_type == ShipExtension.ShipType.Drakkar && HasHeadVariant((int)extension.decorType);
			case ShipExtension.ShipExtensionType.Ramp:
			case ShipExtension.ShipExtensionType.Fishnet:
				return false;
			default:
				return false;
		}
	}

	/// <summary>
	/// Reads the ZDO flag, so it reflects replicated state rather than whether the oar objects are
	/// visible.
	/// </summary>
	public bool isOarActive()
	{
		return GetBool(ShipExtension.ShipExtensionType.Oars);
	}

	// Oar tuning of the older 1.6.7 code, kept here as factors on the ship's base values. Its ApplyOars
	// set the rudder speed to 2.3 on Knarr and Snekke and 1.1 on the other ships (read here as factors on
	// a rudder speed of 1); its paddle force was 0.5 for one rower plus 0.25 per further seated rower, and
	// 1.8.4 counts no rowers, so one further rower is taken: 0.75 / 0.5 = 1.5.
	private const float OarRudderMultiplierLight = 2.3f, OarRudderMultiplier = 1.1f, OarPaddleMultiplier = 1.5f;

	// Only the owner's simulation is authoritative (as in AnchorSwitch).
	public bool IsRuntimePhysicsAuthority()
	{
		return IsNetworkReady() && m_nview.IsOwner();
	}

	/// <summary>
	/// With oars installed, Knarr and Snekke get a rudder factor of 2.3 and the other types 1.1,
	/// with a paddle factor of 1.5. Without oars, both factors are 1 and the method returns false.
	/// </summary>
	public bool TryGetOarRuntimeMultipliers(out float rudderMultiplier, out float paddleMultiplier)
	{
		bool active = isOarActive();
		rudderMultiplier = !active ? 1f : m_type == ShipExtension.ShipType.Knarr || m_type == ShipExtension.ShipType.Snekke ? OarRudderMultiplierLight : OarRudderMultiplier;
		paddleMultiplier = active ? OarPaddleMultiplier : 1f;
		return active;
	}

	/// <summary>
	/// Uses activeSelf, so an inactive parent alone does not make a cached upgrade count as stale.
	/// </summary>
	private bool IsLocalExtensionStateSatisfied(ShipExtension.ShipExtensionType type)
	{
		switch (type)
		{
			case ShipExtension.ShipExtensionType.NamePlate:
				return nameplate != null && nameplate.activeSelf;
			case ShipExtension.ShipExtensionType.Health:
				return shields != null && shields.activeSelf;
			case ShipExtension.ShipExtensionType.Light:
				return lights != null && lights.activeSelf;
			case ShipExtension.ShipExtensionType.Oars:
				return oars != null && oars.activeSelf;
			case ShipExtension.ShipExtensionType.Inventory:
			case ShipExtension.ShipExtensionType.ResistBlunt:
				// Drakkar storage is judged from the token branches under customize/storage; other
				// types check the bag object.
				return m_type == ShipExtension.ShipType.Drakkar ? HasActiveStorageToken("barrell") : (bag != null && bag.activeSelf);
			case ShipExtension.ShipExtensionType.Inventory2:
			case ShipExtension.ShipExtensionType.ResistSlash:
				return m_type == ShipExtension.ShipType.Drakkar && HasActiveStorageToken("default");
			case ShipExtension.ShipExtensionType.Shelter:
				return m_type == ShipExtension.ShipType.Drakkar
					? (roof != null && roof.activeSelf && IsChildActive(customize != null ? customize.transform : null, "ShipTen2 (1)") && IsChildActive(customize != null ? customize.transform : null, "ShipTen2_beam"))
					: (tent != null && tent.activeSelf);
			case ShipExtension.ShipExtensionType.Anchor:
				return anchor != null && anchor.activeSelf;
			case ShipExtension.ShipExtensionType.Ram:
				return ram != null && ram.activeSelf;
			case ShipExtension.ShipExtensionType.Armor:
				return armor != null && armor.activeSelf;
			case ShipExtension.ShipExtensionType.Ropes:
				return ropes != null && ropes.activeSelf;
			default:
				return false;
		}
	}

	/// <summary>
	/// True when the storage root itself is active and at least one non-shield descendant in the
	/// token's branch is active itself.
	/// </summary>
	private bool HasActiveStorageToken(string token)
	{
		if (customize == null || string.IsNullOrEmpty(token))
			return false;
		Transform storage = customize.transform.Find("storage");
		if (storage == null || !storage.gameObject.activeSelf)
			return false;
		Transform[] all = storage.GetComponentsInChildren<Transform>(true);
		for (int i = 0; i < all.Length; i++)
		{
			Transform node = all[i];
			if (node == null || node == storage || IsLegacyVanillaStorageShield(node, storage))
				continue;
			if (!IsInStorageTokenBranch(node, storage, token))
				continue;
			if (node.gameObject.activeSelf)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Walks from the node up to, but not including, the root, matching the token as a
	/// case-insensitive substring. For storage/barrell_set/lid, "lid" does not match but
	/// "barrell_set" matches "barrell", so the result is true.
	/// </summary>
	private static bool IsInStorageTokenBranch(Transform node, Transform storageRoot, string token)
	{
		if (node == null || storageRoot == null || string.IsNullOrEmpty(token))
			return false;
		for (Transform current = node; current != null && current != storageRoot; current = current.parent)
		{
			if (current.name.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0)
				return true;
		}
		return false;
	}

	// Any storage node whose hierarchy below the storage root touches a "Shield" object is excluded
	// from the storage upgrade tokens.
	private static bool IsLegacyVanillaStorageShield(Transform node, Transform storageRoot)
	{
		// The storage root is excluded from the walk, so its own name never marks a node as
		// shield.
		for (Transform current = node; current != null && current != storageRoot; current = current.parent)
		{
			if (current.name.IndexOf("Shield", System.StringComparison.OrdinalIgnoreCase) >= 0)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Hides every descendant first, then shows the nodes in the branches of the installed kinds.
	/// Shield nodes stay hidden, and the root is hidden again if neither kind is installed.
	/// </summary>
	private static void SetDrakkarStorageState(Transform storage, bool barrelsInstalled, bool cratesInstalled)
	{
		if (storage == null)
			return;
		storage.gameObject.SetActive(true);
		Transform[] all = storage.GetComponentsInChildren<Transform>(true);
		for (int i = 0; i < all.Length; i++)
		{
			Transform node = all[i];
			if (node == null || node == storage)
				continue;
			node.gameObject.SetActive(false);
		}
		for (int i = 0; i < all.Length; i++)
		{
			Transform node = all[i];
			if (node == null || node == storage || IsLegacyVanillaStorageShield(node, storage))
				continue;
			bool shouldShow = (barrelsInstalled && IsInStorageTokenBranch(node, storage, "barrell")) ||
				(cratesInstalled && IsInStorageTokenBranch(node, storage, "default"));
			if (shouldShow)
				node.gameObject.SetActive(true);
		}
		if (!barrelsInstalled && !cratesInstalled)
			storage.gameObject.SetActive(false);
	}

	/// <summary>
	/// Returns false when the root or the child at the path is missing.
	/// </summary>
	private static bool IsChildActive(Transform root, string path)
	{
		Transform child = root != null ? root.Find(path) : null;
		return child != null && child.gameObject.activeSelf;
	}

	/// <summary>
	/// Requires the Ship component as well as the oar object, matching CanApplyExtension.
	/// </summary>
	private bool ApplyOars()
	{
		if (oars == null || m_ship == null)
			return false;
		oars.SetActive(true);
		return true;
	}

	/// <summary>
	/// Skips managers that are destroyed or inactive but leaves their entries for TryGetActive to
	/// prune.
	/// </summary>
	internal static void RefreshAllConfiguredBaseStats()
	{
		if (ActiveManagers.Count == 0)
			return;
		foreach (KeyValuePair<Ship, ShipExtensionManager> activeManager in ActiveManagers)
		{
			ShipExtensionManager manager = activeManager.Value;
			if (manager != null && manager.isActiveAndEnabled)
				manager.RefreshConfiguredBaseStats();
		}
	}

	/// <summary>
	/// Removes an entry that is missing, destroyed, inactive or now bound to another Ship, so
	/// callers only get a live manager for this exact ship.
	/// </summary>
	internal static bool TryGetActive(Ship ship, out ShipExtensionManager manager)
	{
		manager = null;
		if (ship == null)
			return false;
		if (!ActiveManagers.TryGetValue(ship, out manager) || manager == null || !manager.isActiveAndEnabled || manager.m_ship != ship)
		{
			ActiveManagers.Remove(ship);
			manager = null;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Overwrites any earlier entry, so the last enabled manager for a ship wins.
	/// </summary>
	private void RegisterActiveShip()
	{
		if (m_ship != null && isActiveAndEnabled)
			ActiveManagers[m_ship] = this;
	}

	/// <summary>
	/// Removes the entry only if it still points at this manager, so a newer manager for the same
	/// ship stays registered.
	/// </summary>
	private void UnregisterActiveShip()
	{
		if (m_ship == null)
			return;
		if (ActiveManagers.TryGetValue(m_ship, out ShipExtensionManager manager) && manager == this)
			ActiveManagers.Remove(m_ship);
	}

	/// <summary>
	/// Drakkars also switch on the heat lamp and the TraderLamp under customize, setting its point
	/// light to range 6 and intensity 3. Missing optional parts are skipped without failing.
	/// </summary>
	private bool ApplyLights()
	{
		if (lights == null)
			return false;
		lights.SetActive(true);
		if (m_type != ShipExtension.ShipType.Drakkar)
			return true;

		if (lampheat != null)
			lampheat.SetActive(true);
		Transform traderLamp = FindChild(customize != null ? customize.transform : null, "TraderLamp");
		if (traderLamp != null)
		{
			traderLamp.gameObject.SetActive(true);
			Transform insects = traderLamp.Find("insects");
			if (insects != null)
				insects.gameObject.SetActive(true);
			Transform light = traderLamp.Find("Point light");
			Light pointLight = light != null ? light.GetComponent<Light>() : null;
			if (pointLight != null)
			{
				pointLight.range = 6f;
				pointLight.intensity = 3f;
			}
		}
		return true;
	}

	/// <summary>
	/// Adds 200 health for Karve, Knarr and Snekke and 300 for the other types, then recalculates.
	/// </summary>
	private bool ApplyShields()
	{
		if (shields == null)
			return false;
		shields.SetActive(true);
		shieldHealth = m_type == ShipExtension.ShipType.Karve || m_type == ShipExtension.ShipType.Knarr || m_type == ShipExtension.ShipType.Snekke ? 200 : 300;
		CalculateHealth();
		return true;
	}

	/// <summary>
	/// For a Drakkar, success needs at least one of the four tent children to exist, since the
	/// results are OR-ed; the roof is shown anyway. Other types use the tent object with a bonus of
	/// 200.
	/// </summary>
	private bool ApplyTent()
	{
		if (m_type == ShipExtension.ShipType.Drakkar)
		{
			if (customize == null || roof == null)
				return false;
			bool applied = false;
			applied |= SetChildActive(customize.transform, "ShipTen2 (1)", true);
			applied |= SetChildActive(customize.transform, "ShipTen2_beam", true);
			applied |= SetChildActive(customize.transform, "ShipTentHolders", true);
			applied |= SetChildActive(customize.transform, "ShipTentHolders (1)", true);
			roof.SetActive(true);
			tentHealth = 300;
			CalculateHealth();
			return applied;
		}
		if (tent == null)
			return false;
		tent.SetActive(true);
		tentHealth = 200;
		CalculateHealth();
		return true;
	}

	/// <summary>
	/// Size 1 means barrels and blunt resistance; size 2 means crates and slash resistance. Outside
	/// the Drakkar only size 1 works, through the bag.
	/// </summary>
	private bool ApplySupply(int size)
	{
		if (m_type == ShipExtension.ShipType.Drakkar)
		{
			if (customize == null)
				return false;
			Transform storage = customize.transform.Find("storage");
			if (storage == null)
				return false;
			// The other storage kind is read from the ZDO so that redrawing the storage keeps it.
			// Example: installing crates while ResistBlunt is stored gives barrels and crates both
			// true.
			bool barrelsInstalled = size == 1 || GetBool(ShipExtension.ShipExtensionType.ResistBlunt) || GetBool(ShipExtension.ShipExtensionType.Inventory);
			bool cratesInstalled = size == 2 || GetBool(ShipExtension.ShipExtensionType.ResistSlash) || GetBool(ShipExtension.ShipExtensionType.Inventory2);
			SetDrakkarStorageState(storage, barrelsInstalled, cratesInstalled);
			if (size == 1)
			{
				supplyHealth = 100;
				m_wearNtear.m_damages.m_blunt = HitData.DamageModifier.Resistant;
			}
			else
			{
				supply2Health = 100;
				m_wearNtear.m_damages.m_slash = HitData.DamageModifier.Resistant;
			}
			CalculateHealth();
			return true;
		}
		if (size != 1 || bag == null)
			return false;
		bag.SetActive(true);
		m_wearNtear.m_damages.m_blunt = HitData.DamageModifier.Resistant;
		// Holk and AshlandsDrakkar get 200, other non-Drakkar types 100.
		supplyHealth = m_type == ShipExtension.ShipType.Holk || m_type == ShipExtension.ShipType.AshlandsDrakkar ? 200 : 100;
		CalculateHealth();
		return true;
	}

	/// <summary>
	/// Sets pierce to VeryResistant and adds 200 health on Drakkar and Holk, 100 elsewhere. Armor
	/// counts toward health only, not mass.
	/// </summary>
	private bool ApplyArmor()
	{
		if (armor == null)
			return false;
		armor.SetActive(true);
		m_wearNtear.m_damages.m_pierce = HitData.DamageModifier.VeryResistant;
		armorHealth = m_type == ShipExtension.ShipType.Drakkar || m_type == ShipExtension.ShipType.Holk ? 200 : 100;
		CalculateHealth();
		return true;
	}

	private bool ApplyRopes()
	{
		// Limited to Holk and AshlandsDrakkar, matching CanApplyExtension.
		if (ropes == null || (m_type != ShipExtension.ShipType.Holk && m_type != ShipExtension.ShipType.AshlandsDrakkar))
			return false;
		ropes.SetActive(true);
		return true;
	}

	/// <summary>
	/// Only for Drakkars. If the ram has a HitControler child, an existing
	/// VehicleMovementDamagementDamage is reused or one is added, aimed at that child with
	/// threshold 5, and set up. A missing child still counts as applied.
	/// </summary>
	private bool ApplyRam()
	{
		if (m_type != ShipExtension.ShipType.Drakkar || ram == null)
			return false;
		ram.SetActive(true);
		ramHealth = 100;
		CalculateHealth();

		Transform hitControler = ram.transform.Find("HitControler");
		if (hitControler != null)
		{
			VehicleMovementDamagementDamage damage = GetComponent<VehicleMovementDamagementDamage>();
			if (damage == null)
				damage = gameObject.AddComponent<VehicleMovementDamagementDamage>();
			damage.m_runDamageObject = hitControler.gameObject;
			damage.m_speedTreshold = 5f;
			damage.setup();
		}
		return true;
	}

	/// <summary>
	/// Example: a base of 1000 health and 100 mass, with shields 300, ram 100 and armor 200, gives
	/// health 1600 and mass 100 + 400 / 2 = 300. Dividing by 2f keeps a half point when the mass
	/// bonus is odd.
	/// </summary>
	private void CalculateHealth()
	{
		if (!m_hasConfiguredBaseStats)
			return;

		int totalHealthBonus = shieldHealth + tentHealth + ramHealth + supplyHealth + supply2Health + armorHealth;
		int totalMassBonus = shieldHealth + tentHealth + ramHealth + supplyHealth + supply2Health;
		if (m_wearNtear != null)
			m_wearNtear.m_health = m_configuredBaseStats.Health + totalHealthBonus;
		if (m_body != null)
			m_body.mass = m_configuredBaseStats.Mass + totalMassBonus / 2f;
	}

	/// <summary>
	/// Renderer.materials returns this renderer's own material instances, so only this ship's sail
	/// changes. The texture is written to several common shader property names so it shows
	/// whichever shader is used. The resolved renderer's object is stored as sail for later
	/// lookups.
	/// </summary>
	private bool SetSailPattern(int id)
	{
		if (textures == null || id < 0 || id >= textures.Count || textures[id] == null)
			return false;

		SkinnedMeshRenderer target = ResolveLiveSailRenderer();
		if (target == null)
			return false;

		Texture replacement = textures[id];
		Material[] materials = target.materials;
		if (materials == null || materials.Length == 0)
			return false;

		bool changed = false;
		for (int i = 0; i < materials.Length; i++)
		{
			Material material = materials[i];
			if (material == null)
				continue;
			material.mainTexture = replacement;
			if (material.HasProperty("_MainTex"))
				material.SetTexture("_MainTex", replacement);
			if (material.HasProperty("_BaseMap"))
				material.SetTexture("_BaseMap", replacement);
			if (material.HasProperty("_BaseColorMap"))
				material.SetTexture("_BaseColorMap", replacement);
			changed = true;
		}
		if (!changed)
			return false;

		sail = target.gameObject;
		return true;
	}

	/// <summary>
	/// Ensures m_ship is set and hands the current sail reference to ShipSailResolver to find the
	/// live renderer.
	/// </summary>
	private SkinnedMeshRenderer ResolveLiveSailRenderer()
	{
		if (m_ship == null)
			m_ship = GetComponent<Ship>();
		return ShipSailResolver.Resolve(gameObject, m_ship, sail);
	}

	/// <summary>
	/// Succeeds only on a Drakkar whose new, worn and broken hulls all contain the target head. It
	/// then shows that head and hides the other names in all three hulls, and sets currentHeadName
	/// only on success.
	/// </summary>
	private bool SetVikingHead(int id)
	{
		if (m_type != ShipExtension.ShipType.Drakkar || id < 0 || id >= DrakkarHeadNames.Length)
			return false;

		if (!Launch.shipProcessor.EnsureShipHeads(gameObject) || !HasHeadVariant(id))
			return false;

		Transform visual = base.transform.Find("ship/visual");
		Transform hullNew = visual != null ? visual.Find("hull_new") : null;
		Transform hullWorn = visual != null ? visual.Find("hull_worn") : null;
		Transform hullBroken = visual != null ? visual.Find("hull_broken") : null;
		string target = DrakkarHeadNames[id];
		if (hullNew == null || hullWorn == null || hullBroken == null ||
			hullNew.Find(target) == null || hullWorn.Find(target) == null || hullBroken.Find(target) == null)
		{
			return false;
		}

		bool activated = true;
		foreach (string headName in DrakkarHeadNames)
		{
			bool active = headName == target;
			activated &= SetChildActive(hullNew, headName, active);
			activated &= SetChildActive(hullWorn, headName, active);
			activated &= SetChildActive(hullBroken, headName, active);
		}

		if (!activated)
			return false;
		currentHeadName = target;
		return true;
	}

	/// <summary>
	/// Same three-hull check as SetVikingHead, without changing anything.
	/// </summary>
	private bool HasHeadVariant(int id)
	{
		if (id < 0 || id >= DrakkarHeadNames.Length)
			return false;
		Transform visual = base.transform.Find("ship/visual");
		Transform hullNew = visual != null ? visual.Find("hull_new") : null;
		Transform hullWorn = visual != null ? visual.Find("hull_worn") : null;
		Transform hullBroken = visual != null ? visual.Find("hull_broken") : null;
		if (hullNew == null || hullWorn == null || hullBroken == null)
			return false;
		string target = DrakkarHeadNames[id];
		return hullNew.Find(target) != null && hullWorn.Find(target) != null && hullBroken.Find(target) != null;
	}

	/// <summary>
	/// Returns false only for a null target, letting callers treat a missing child object as a
	/// failed upgrade.
	/// </summary>
	private static bool SetActive(GameObject target, bool value)
	{
		if (target == null)
			return false;
		target.SetActive(value);
		return true;
	}

	private static Transform FindChild(Transform root, string path)
	{
		return root != null ? root.Find(path) : null;
	}

	/// <summary>
	/// Reports false when the child at the path is missing, which ApplyTent and SetVikingHead use
	/// as their success signal.
	/// </summary>
	private static bool SetChildActive(Transform root, string path, bool active)
	{
		Transform child = FindChild(root, path);
		if (child == null)
			return false;
		child.gameObject.SetActive(active);
		return true;
	}

	/// <summary>
	/// Returns the first catalogue entry matching both type and decor id, or null.
	/// </summary>
	private ShipExtension FindDecorExtension(ShipExtension.ShipExtensionType type, int id)
	{
		if (shipExtensions == null)
			return null;
		return shipExtensions.Find(x => x != null && x.type == type && (int)x.decorType == id);
	}

	/// <summary>
	/// Every ZDO read and write below checks this first.
	/// </summary>
	private bool IsNetworkReady()
	{
		return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;
	}

	/// <summary>
	/// Returns false when the network is not ready, so saved upgrades look uninstalled until the
	/// ZDO exists.
	/// </summary>
	private bool GetBool(ShipExtension.ShipExtensionType type)
	{
		return IsNetworkReady() && m_nview.GetZDO().GetBool(ShipExtensionStateKeys.Get(type), false);
	}

	private int GetInt(ShipExtension.ShipExtensionType type, int fallback)
	{
		return IsNetworkReady() ? m_nview.GetZDO().GetInt(ShipExtensionStateKeys.Get(type), fallback) : fallback;
	}

	/// <summary>
	/// Writes are skipped on clients that do not own the ZDO, which is why install paths also
	/// broadcast an RPC for the owner to persist.
	/// </summary>
	private void SetBool(ShipExtension.ShipExtensionType type, bool value)
	{
		if (IsNetworkReady() && m_nview.IsOwner())
			m_nview.GetZDO().Set(ShipExtensionStateKeys.Get(type), value);
	}

	private void SetInt(ShipExtension.ShipExtensionType type, int value)
	{
		if (IsNetworkReady() && m_nview.IsOwner())
			m_nview.GetZDO().Set(ShipExtensionStateKeys.Get(type), value);
	}
	/// <summary>
	/// The owner check means only the owning client spawns the drops from this handler.
	/// </summary>
	private void OnShipDestroyed()
	{
		if (!IsNetworkReady() || !m_nview.IsOwner())
			return;
		// On destruction the owner drops the materials of every installed upgrade,
		// including the currently applied sail pattern and head.
		ReturnInstalledUpgradeMaterials();
	}

	/// <summary>
	/// Uses the same install test as IsInstalled, except that Ramp and Fishnet count as not
	/// installed here. Only the decor entry whose id matches the stored value drops. The seen set
	/// stops a catalogue entry listed twice from dropping twice.
	/// </summary>
	private void ReturnInstalledUpgradeMaterials()
	{
		if (shipExtensions == null)
			return;

		HashSet<ShipExtension> seen = new HashSet<ShipExtension>();
		foreach (ShipExtension extension in shipExtensions)
		{
			if (extension == null || seen.Contains(extension))
				continue;

			bool installed;
			if (extension.type == ShipExtension.ShipExtensionType.PaintOne || extension.type == ShipExtension.ShipExtensionType.Head)
			{
				installed = GetInt(extension.type, NoDecor) == (int)extension.decorType;
			}
			else if (extension.type == ShipExtension.ShipExtensionType.Ramp ||
				extension.type == ShipExtension.ShipExtensionType.Fishnet)
			{
				installed = false;
			}
			else if (extension.type == ShipExtension.ShipExtensionType.ResistBlunt)
			{
				installed = GetBool(ShipExtension.ShipExtensionType.ResistBlunt) ||
					GetBool(ShipExtension.ShipExtensionType.Inventory);
			}
			else if (extension.type == ShipExtension.ShipExtensionType.ResistSlash)
			{
				installed = GetBool(ShipExtension.ShipExtensionType.ResistSlash) ||
					GetBool(ShipExtension.ShipExtensionType.Inventory2);
			}
			else
			{
				installed = GetBool(extension.type);
			}

			if (!installed)
				continue;

			DropRequirements(extension.m_requirements);
			seen.Add(extension);
		}
	}

	/// <summary>
	/// Spawns one object per valid requirement at the ship's transform, with the stack set to the
	/// amount, at least 1. Null entries and non-positive amounts are skipped.
	/// </summary>
	private void DropRequirements(List<ShipExtension.Requirement> requirements)
	{
		if (requirements == null)
			return;

		foreach (ShipExtension.Requirement requirement in requirements)
		{
			if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
				continue;

			GameObject dropped = Instantiate(requirement.m_resItem.gameObject, base.transform.position, base.transform.rotation);
			ItemDrop itemDrop = dropped.GetComponent<ItemDrop>();
			if (itemDrop != null)
			{
				itemDrop.m_itemData.m_stack = Mathf.Max(1, requirement.m_amount);
				ItemDrop.OnCreateNew(dropped);
			}
		}
	}
}
