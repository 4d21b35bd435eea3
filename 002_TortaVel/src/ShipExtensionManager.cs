/*
 * Manages optional upgrades on a ship. Functional extensions are saved as boolean keys, and the
 * sail pattern and figurehead are saved as integer keys, in the ship's replicated ZDO; each key is
 * named after its extension type. A client calls RequestInstall, which sends a request RPC to the
 * ZDO owner. The owner commits the change by writing the key and applying the visuals locally,
 * broadcasts a set RPC to every peer, and answers the requester with an install-result RPC that is
 * raised as the InstallResult event. Every peer also re-reads the ZDO on enable, on start and
 * about once a second in Update, so peers that join late or rebuild the ship converge on the saved
 * state. When the owner's copy of the ship is destroyed, the requirements of each installed
 * extension are dropped as items.
 */
using System;
using UnityEngine;

namespace TortaVel
{
    /// <summary>
    /// Needs a ZNetView with a valid ZDO, a Ship and a WearNTear on the same GameObject before it
    /// initializes. Piece and Rigidbody are optional.
    /// </summary>
    [Serializable]
    public sealed class ShipExtensionManager : MonoBehaviour
    {
        /// <summary>
        /// Register and InvokeRPC look handlers up by these strings, so they must match on every
        /// peer. The two Request names go to the owner, the two Set names are broadcast to
        /// everyone, and InstallResult is sent back to the requesting peer only.
        /// </summary>
        private const string RpcSetExtension = "ShipyardSetExtension";
        private const string RpcSetExtensionDecor = "ShipyardSetExtensionDecor";
        private const string RpcRequestExtension = "ShipyardRequestExtension";
        private const string RpcRequestExtensionDecor = "ShipyardRequestExtensionDecor";
        private const string RpcInstallResult = "ShipyardInstallResult";
        /// <summary>
        /// Fallback that GetInt returns when no decor key is stored. ApplySavedDecor treats it as
        /// "nothing to show".
        /// </summary>
        private const int NoDecor = -1;
        /// <summary>
        /// Number of seconds that a decor id received by broadcast overrides an older ZDO value
        /// while replication catches up.
        /// </summary>
        private const float DecorPendingTimeout = 10f;
        /// <summary>
        /// Number of seconds between reconciliation passes in Update.
        /// </summary>
        private const float ReconcileInterval = 1f;

        /// <summary>
        /// Left unset in the prefab, these references are filled in from GetComponent by
        /// TryInitialize.
        /// </summary>
        public ZNetView m_nview;
        public Piece m_piece;
        public WearNTear m_wearNtear;
        public Ship m_ship;
        /// <summary>
        /// Compared with each extension's shipType in CanApplyExtension. It also selects the
        /// per-ship tuning values and the hierarchy used by the Apply methods.
        /// </summary>
        public ShipExtension.ShipType m_type;
        /// <summary>
        /// Each slot is the object that one extension reveals. A null slot makes CanApplyExtension
        /// reject that extension on this ship.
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

        public EffectList m_activateEffect = new EffectList();
        public EffectList m_deactivateEffect = new EffectList();

        /// <summary>
        /// Raised only on the peer that sent the request, with the requestId it passed to
        /// RequestInstall and whether the owner committed the install.
        /// </summary>
        public event Action<long, bool> InstallResult;

        /// <summary>
        /// Catalogue searched by type and, for decor, by decorType used as the numeric id.
        /// Configure replaces it, and a null argument becomes an empty list.
        /// </summary>
        public System.Collections.Generic.List<ShipExtension> shipExtensions = new System.Collections.Generic.List<ShipExtension>();
        /// <summary>
        /// Sail textures indexed by the PaintOne decor id. A null entry makes that id unusable.
        /// </summary>
        public System.Collections.Generic.List<Texture> textures = new System.Collections.Generic.List<Texture>();
        /// <summary>
        /// Set by SetVikingHead to the name of the head child it made active.
        /// </summary>
        public string currentHeadName = "skull_head";

        // Capability cache for installed local visuals. The replicated ZDO is the
        // source of truth; this set only avoids repeatedly toggling already
        // visible local GameObjects during the periodic reconciliation pass.
        private readonly System.Collections.Generic.HashSet<ShipExtension.ShipExtensionType> m_applied = new System.Collections.Generic.HashSet<ShipExtension.ShipExtensionType>();
        /// <summary>
        /// Last sail and head ids applied locally. The value -1 means none has been applied, so the
        /// next reconciliation applies whatever is saved.
        /// </summary>
        private int m_appliedSail = -1;
        private int m_appliedHead = -1;
        /// <summary>
        /// Decor ids received by broadcast but not yet visible in this peer's ZDO copy. The paired
        /// dictionary holds the Time.time deadline for each id. ResolveDecorState reads and clears
        /// both.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ShipExtension.ShipExtensionType, int> m_pendingDecor = new System.Collections.Generic.Dictionary<ShipExtension.ShipExtensionType, int>();
        private readonly System.Collections.Generic.Dictionary<ShipExtension.ShipExtensionType, float> m_pendingDecorUntil = new System.Collections.Generic.Dictionary<ShipExtension.ShipExtensionType, float>();
        /// <summary>
        /// Captured once at initialization. CalculateHealth always adds bonuses to these values
        /// instead of to the current ones, so applying an extension again does not compound.
        /// </summary>
        private float baseHealth, baseMass;
        private Rigidbody m_body;
        /// <summary>
        /// Health bonus for each extension. Each Apply method assigns its own field rather than
        /// adding to it, so reapplying leaves the totals unchanged.
        /// </summary>
        private int shieldHealth, tentHealth, ramHealth, armorHealth, supplyHealth, supply2Health;
        private bool m_initialized;
        private bool m_destroyHooked;
        /// <summary>
        /// Becomes true once Launch.TryRebindShipInstance reports success. Until then
        /// TryRuntimeRebind keeps retrying; OnEnable and OnDisable reset it.
        /// </summary>
        private bool m_runtimeRebound;
        private float m_nextReconcile;

        // ---- Unity lifecycle ----

        private void Awake()
        {
            // The network view may not be ready yet, so initialization is attempted again at each
            // lifecycle step and in Update.
            TryInitialize();
            TryRuntimeRebind();
        }

        private void Start()
        {
            TryInitialize();
            TryRuntimeRebind();
            // The cache is cleared so that ApplySavedState re-applies every saved extension
            // instead of trusting objects marked as applied before Start.
            InvalidateLocalVisualCache();
            ApplySavedState();
        }

        private void OnEnable()
        {
            // After the object is re-enabled, the rebind and all visuals are redone from the ZDO.
            m_runtimeRebound = false;
            InvalidateLocalVisualCache();
            TryInitialize();
            TryRuntimeRebind();
            ApplySavedState();
            // The ship joins the station's list only once it is initialized; TryInitialize adds it
            // at that point otherwise. The Contains check prevents duplicates.
            if (m_initialized && !ShipyardStation.m_ships.Contains(this)) ShipyardStation.m_ships.Add(this);
            // The next reconciliation is scheduled shortly after enabling instead of waiting a
            // full interval.
            m_nextReconcile = Time.time + 0.1f;
        }

        private void OnDisable()
        {
            m_runtimeRebound = false;
            ShipyardStation.m_ships.Remove(this);
        }

        private void Update()
        {
            // Throttles reconciliation: at most one TryInitialize, rebind and full re-apply per
            // ReconcileInterval.
            if (Time.time < m_nextReconcile) return;
            m_nextReconcile = Time.time + ReconcileInterval;
            TryInitialize();
            TryRuntimeRebind();
            ApplySavedState();
        }

        private void OnDestroy()
        {
            ShipyardStation.m_ships.Remove(this);
            // Unsubscribes only if TryInitialize subscribed, so the handler is never removed
            // twice.
            if (m_destroyHooked && m_wearNtear != null)
            {
                m_wearNtear.m_onDestroyed -= OnShipDestroyed;
                m_destroyHooked = false;
            }
        }

        public void Configure(ShipExtension.ShipType type, System.Collections.Generic.List<ShipExtension> extensions)
        {
            m_type = type;
            // Replacing the catalogue and type does not clear the applied cache; ApplySavedState
            // then adds anything saved that was not shown yet.
            shipExtensions = extensions ?? new System.Collections.Generic.List<ShipExtension>();
            TryInitialize();
            ApplySavedState();
        }

        private void TryInitialize()
        {
            // Idempotent. Every early return below leaves m_initialized false, so later calls
            // retry until the view, ZDO, Ship and WearNTear are all present.
            if (m_initialized) return;

            m_nview = m_nview != null ? m_nview : GetComponent<ZNetView>();
            m_piece = m_piece != null ? m_piece : GetComponent<Piece>();
            m_wearNtear = m_wearNtear != null ? m_wearNtear : GetComponent<WearNTear>();
            m_ship = m_ship != null ? m_ship : GetComponent<Ship>();
            m_body = m_body != null ? m_body : GetComponent<Rigidbody>();
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null || m_ship == null || m_wearNtear == null) return;

            // Base values are read before any extension bonus is applied.
            baseHealth = m_wearNtear.m_health;
            baseMass = m_body != null ? m_body.mass : 0f;
            if (m_piece != null)
            {
                // Comfort is raised to at least 1, and the piece is made removable.
                m_piece.m_comfort = Mathf.Max(1, m_piece.m_comfort);
                m_piece.m_canBeRemoved = true;
            }

            // The handlers are registered once, inside the one-time initialization, so repeated
            // lifecycle calls never register them again.
            m_nview.Register<string>(RpcSetExtension, RPC_ShipyardSetExtension);
            m_nview.Register<string, int>(RpcSetExtensionDecor, RPC_ShipyardSetExtensionDecor);
            m_nview.Register<string, long>(RpcRequestExtension, RPC_RequestExtension);
            m_nview.Register<string, int, long>(RpcRequestExtensionDecor, RPC_RequestExtensionDecor);
            m_nview.Register<long, bool>(RpcInstallResult, RPC_InstallResult);

            // Hooks destruction once so the owner can refund installed upgrades.
            if (!m_destroyHooked)
            {
                m_wearNtear.m_onDestroyed += OnShipDestroyed;
                m_destroyHooked = true;
            }
            if (!ShipyardStation.m_ships.Contains(this)) ShipyardStation.m_ships.Add(this);
            m_initialized = true;
        }

        private void TryRuntimeRebind()
        {
            // Runs only after the network is ready, and only until a rebind succeeds.
            if (m_runtimeRebound || !IsNetworkReady()) return;
            // The cache is cleared before rebinding, so objects are toggled again afterwards
            // rather than skipped as already applied.
            InvalidateLocalVisualCache();
            m_runtimeRebound = Launch.TryRebindShipInstance(this);
        }

        private void InvalidateLocalVisualCache()
        {
            m_applied.Clear();
            m_appliedSail = -1;
            m_appliedHead = -1;
        }

        private void ApplySavedState()
        {
            // Reads every saved key and applies it locally, without persisting. Extensions that
            // are not saved are not hidden here; this pass only adds what the ZDO says is
            // installed.
            if (!m_initialized || !IsNetworkReady()) return;

            ApplySavedBool(ShipExtension.ShipExtensionType.Health);
            ApplySavedBool(ShipExtension.ShipExtensionType.Oars);
            ApplySavedBool(ShipExtension.ShipExtensionType.Light);
            ApplySavedBool(ShipExtension.ShipExtensionType.Anchor);
            // An old Inventory flag and a ResistBlunt flag both show the barrel variant, and
            // ApplyExtensionLocal records either one as ResistBlunt. Inventory2 and ResistSlash
            // pair up the same way on the next line.
            if (GetBool(ShipExtension.ShipExtensionType.Inventory) || GetBool(ShipExtension.ShipExtensionType.ResistBlunt)) ApplyExtensionLocal(ShipExtension.ShipExtensionType.ResistBlunt, false);
            if (GetBool(ShipExtension.ShipExtensionType.Inventory2) || GetBool(ShipExtension.ShipExtensionType.ResistSlash)) ApplyExtensionLocal(ShipExtension.ShipExtensionType.ResistSlash, false);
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
            if (GetBool(type)) ApplyExtensionLocal(type, false);
        }

        /// <summary>
        /// Example: the ZDO holds 2 and m_appliedSail is 2, so nothing is done. If the ZDO holds -1
        /// with no pending id, nothing is shown or cleared.
        /// </summary>
        private void ApplySavedDecor(ShipExtension.ShipExtensionType type)
        {
            int replicated = GetInt(type, NoDecor);
            int desired = ResolveDecorState(type, replicated);
            if (desired == NoDecor) return;
            if (type == ShipExtension.ShipExtensionType.PaintOne && desired == m_appliedSail) return;
            if (type == ShipExtension.ShipExtensionType.Head && desired == m_appliedHead) return;
            ApplyDecorLocal(type, desired, false);
        }

        /// <summary>
        /// Example: a broadcast sets pending 2 at t=100 while the ZDO still reads 0, so the result
        /// is 2 until t=110. Once the ZDO reads 2, the pending entry is dropped and 2 is returned.
        /// If the ZDO still reads 0 after t=110, the entry is dropped and 0 wins.
        /// </summary>
        private int ResolveDecorState(ShipExtension.ShipExtensionType type, int replicated)
        {
            if (!m_pendingDecor.TryGetValue(type, out int pending)) return replicated;
            if (replicated == pending)
            {
                m_pendingDecor.Remove(type);
                m_pendingDecorUntil.Remove(type);
                return replicated;
            }
            if (m_pendingDecorUntil.TryGetValue(type, out float until) && Time.time < until) return pending;

            m_pendingDecor.Remove(type);
            m_pendingDecorUntil.Remove(type);
            return replicated;
        }

        /// <summary>
        /// A true result only means the request RPC was sent; whether it succeeded arrives later
        /// through InstallResult. The checks here repeat, on the requester's side, the checks the
        /// owner runs again in CommitExtension and CommitDecor.
        /// </summary>
        public bool RequestInstall(ShipExtension extension, long requestId)
        {
            TryInitialize();
            TryRuntimeRebind();
            if (!m_initialized || extension == null || !m_nview.HasOwner() || !CanApplyExtension(extension)) return false;
            if (extension.type == ShipExtension.ShipExtensionType.Ramp || extension.type == ShipExtension.ShipExtensionType.Fishnet) return false;

            if (extension.type == ShipExtension.ShipExtensionType.PaintOne || extension.type == ShipExtension.ShipExtensionType.Head)
            {
                // For decor, the enum decorType is sent as the int id that CommitDecor looks up in
                // the catalogue.
                m_nview.InvokeRPC(RpcRequestExtensionDecor, extension.type.ToString(), (int)extension.decorType, requestId);
            }
            else
            {
                m_nview.InvokeRPC(RpcRequestExtension, extension.type.ToString(), requestId);
            }
            return true;
        }

        private void RPC_RequestExtension(long sender, string extensionName, long requestId)
        {
            // Only the owner handles requests; other peers return without replying, so the
            // requester receives exactly one result.
            if (!m_nview.IsOwner()) return;
            // An unknown type name fails the parse and short-circuits, so the requester still
            // receives a false result.
            bool success = Enum.TryParse(extensionName, out ShipExtension.ShipExtensionType type) && CommitExtension(type);
            m_nview.InvokeRPC(sender, RpcInstallResult, requestId, success);
        }

        private void RPC_RequestExtensionDecor(long sender, string extensionName, int id, long requestId)
        {
            if (!m_nview.IsOwner()) return;
            bool success = Enum.TryParse(extensionName, out ShipExtension.ShipExtensionType type)
                && CommitDecor(type, id);
            m_nview.InvokeRPC(sender, RpcInstallResult, requestId, success);
        }

        private void RPC_InstallResult(long sender, long requestId, bool success)
        {
            InstallResult?.Invoke(requestId, success);
        }

        /// <summary>
        /// Called only on the owner. It rejects types missing from the catalogue, types this ship
        /// cannot show, and types already saved.
        /// </summary>
        private bool CommitExtension(ShipExtension.ShipExtensionType type)
        {
            if (type == ShipExtension.ShipExtensionType.Ramp || type == ShipExtension.ShipExtensionType.Fishnet) return false;
            var extension = FindFunctionalExtension(type);
            if (extension == null || !CanApplyExtension(extension) || IsInstalled(extension)) return false;

            // The key is written before the local apply and rolled back to false if the visuals
            // cannot be applied, so the ZDO never keeps a flag for something this peer could not
            // show.
            SetBool(type, true);
            bool applied = ApplyExtensionLocal(type, false);
            if (!applied)
            {
                SetBool(type, false);
                return false;
            }
            // Re-running the full pass keeps combined visuals consistent, for example the Drakkar
            // storage, which depends on both supply flags.
            ApplySavedState();
            m_nview.InvokeRPC(ZNetView.Everybody, RpcSetExtension, type.ToString());
            return true;
        }

        /// <summary>
        /// Unlike CommitExtension, the visuals are applied first and the key is written only on
        /// success. On failure the previously saved id is shown again, so the ship does not keep a
        /// half-applied look.
        /// </summary>
        private bool CommitDecor(ShipExtension.ShipExtensionType type, int id)
        {
            if (type != ShipExtension.ShipExtensionType.PaintOne && type != ShipExtension.ShipExtensionType.Head) return false;
            var extension = FindDecorExtension(type, id);
            if (extension == null || !CanApplyExtension(extension) || IsInstalled(extension)) return false;

            int previous = GetInt(type, NoDecor);
            bool applied = ApplyDecorLocal(type, id, false);
            if (!applied)
            {
                if (previous != NoDecor) ApplyDecorLocal(type, previous, false);
                return false;
            }
            SetInt(type, id);
            ApplySavedState();
            m_nview.InvokeRPC(ZNetView.Everybody, RpcSetExtensionDecor, type.ToString(), id);
            return true;
        }

        /// <summary>
        /// Runs on every peer after the owner commits. It only changes local visuals; saved state
        /// comes from the ZDO.
        /// </summary>
        private void RPC_ShipyardSetExtension(long sender, string extensionName)
        {
            if (!Enum.TryParse(extensionName, out ShipExtension.ShipExtensionType type)) return;
            if (type == ShipExtension.ShipExtensionType.Ramp || type == ShipExtension.ShipExtensionType.Fishnet) return;
            ApplyExtensionLocal(type, false);
            ApplySavedState();
        }

        private void RPC_ShipyardSetExtensionDecor(long sender, string extensionName, int id)
        {
            if (!Enum.TryParse(extensionName, out ShipExtension.ShipExtensionType type)) return;
            if (type != ShipExtension.ShipExtensionType.PaintOne && type != ShipExtension.ShipExtensionType.Head) return;

            // The id is recorded as pending so that the next reconciliation does not revert to the
            // older value in this peer's ZDO copy before replication arrives.
            m_pendingDecor[type] = id;
            m_pendingDecorUntil[type] = Time.time + DecorPendingTimeout;
            ApplyDecorLocal(type, id, false);
            ApplySavedState();
        }

        /// <summary>
        /// Host-owned/server-wide install. No UI in here.
        /// </summary>
        public void SetExtension(ShipExtension.ShipExtensionType type)
        {
            // The owner goes through the validated commit. Other peers only apply the visuals
            // locally, with no catalogue or capability check and no ZDO write.
            TryInitialize();

            // IMPORTANT: do the owner check only when nview exists.
            // Clients must be allowed to visualize server/host state.
            if (m_nview != null && m_nview.IsOwner()) CommitExtension(type);
            else ApplyExtensionLocal(type, false);
        }

        public void SetExtensionDecor(string extensionName, int id)
        {
            // Names that do not parse are ignored. The owner commits; other peers only change
            // local visuals.
            if (!Enum.TryParse(extensionName, out ShipExtension.ShipExtensionType type)) return;
            TryInitialize();
            if (m_nview != null && m_nview.IsOwner()) CommitDecor(type, id);
            else ApplyDecorLocal(type, id, false);
        }

        /// <summary>
        /// Shows one functional extension and returns whether it is visible. When persist is true,
        /// the flag is also saved (owner only).
        /// </summary>
        private bool ApplyExtensionLocal(ShipExtension.ShipExtensionType type, bool persist)
        {
            if (!m_initialized) TryInitialize();
            if (!m_initialized) return false;

            // A type in the cache is skipped only while its objects are still active. If something
            // hid them, the cache entry is dropped and the type is applied again.
            if (m_applied.Contains(type))
            {
                if (IsLocalExtensionStateSatisfied(type))
                {
                    if (persist) SetBool(type, true);
                    return true;
                }
                m_applied.Remove(type);
            }

            bool applied;
            switch (type)
            {
                case ShipExtension.ShipExtensionType.NamePlate: applied = SetActive(nameplate, true); break;
                case ShipExtension.ShipExtensionType.Health: applied = ApplyShields(); break;
                case ShipExtension.ShipExtensionType.Light: applied = ApplyLights(); break;
                case ShipExtension.ShipExtensionType.Oars: applied = ApplyOars(); break;
                case ShipExtension.ShipExtensionType.Inventory:
                case ShipExtension.ShipExtensionType.ResistBlunt:
                    applied = ApplySupply(1);
                    // Both type pairs are normalized, so the cache always holds ResistBlunt or
                    // ResistSlash whichever alias was requested.
                    type = ShipExtension.ShipExtensionType.ResistBlunt;
                    break;
                case ShipExtension.ShipExtensionType.Inventory2:
                case ShipExtension.ShipExtensionType.ResistSlash:
                    applied = ApplySupply(2);
                    type = ShipExtension.ShipExtensionType.ResistSlash;
                    break;
                case ShipExtension.ShipExtensionType.Shelter: applied = ApplyTent(); break;
                case ShipExtension.ShipExtensionType.Anchor: applied = SetActive(anchor, true); break;
                case ShipExtension.ShipExtensionType.Ram: applied = ApplyRam(); break;
                case ShipExtension.ShipExtensionType.Armor: applied = ApplyArmor(); break;
                case ShipExtension.ShipExtensionType.Ropes: applied = ApplyRopes(); break;
                case ShipExtension.ShipExtensionType.Ramp:
                case ShipExtension.ShipExtensionType.Fishnet:
                    return false;
                default: return false;
            }
            if (!applied) return false;
            m_applied.Add(type);
            if (persist) SetBool(type, true);
            return true;
        }

        /// <summary>
        /// The id must match the decorType of a catalogue entry for this type. Ids with no entry
        /// are refused even when a texture or head exists for them.
        /// </summary>
        private bool ApplyDecorLocal(ShipExtension.ShipExtensionType type, int id, bool persist)
        {
            var extension = FindDecorExtension(type, id);
            if (extension == null) return false;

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
            if (applied && persist) SetInt(type, id);
            return applied;
        }

        /// <summary>
        /// The legacy Inventory types resolve to their resist counterparts. Only catalogue entries
        /// with the Default decorType count as functional.
        /// </summary>
        private ShipExtension FindFunctionalExtension(ShipExtension.ShipExtensionType type)
        {
            if (shipExtensions == null) return null;
            if (type == ShipExtension.ShipExtensionType.Inventory) type = ShipExtension.ShipExtensionType.ResistBlunt;
            else if (type == ShipExtension.ShipExtensionType.Inventory2) type = ShipExtension.ShipExtensionType.ResistSlash;
            return shipExtensions.Find(x => x != null
                && x.type == type
                && x.decorType == ShipExtension.ExtensionDecorType.Default);
        }

        /// <summary>
        /// Decor counts as installed only when the saved id equals this entry's decorType. Each
        /// resist type also accepts its legacy flag. Ramp and Fishnet always report installed,
        /// which keeps them out of commits.
        /// </summary>
        public bool IsInstalled(ShipExtension extension)
        {
            if (extension == null || !IsNetworkReady()) return false;
            if (extension.type == ShipExtension.ShipExtensionType.PaintOne || extension.type == ShipExtension.ShipExtensionType.Head)
                return GetInt(extension.type, NoDecor) == (int)extension.decorType;
            if (extension.type == ShipExtension.ShipExtensionType.ResistBlunt) return GetBool(ShipExtension.ShipExtensionType.ResistBlunt) || GetBool(ShipExtension.ShipExtensionType.Inventory);
            if (extension.type == ShipExtension.ShipExtensionType.ResistSlash) return GetBool(ShipExtension.ShipExtensionType.ResistSlash) || GetBool(ShipExtension.ShipExtensionType.Inventory2);
            if (extension.type == ShipExtension.ShipExtensionType.Ramp || extension.type == ShipExtension.ShipExtensionType.Fishnet) return true; // no individual client state
            return GetBool(extension.type);
        }

        /// <summary>
        /// Checks that the extension is for this ship type and that the objects it reveals exist.
        /// Example for PaintOne: decorType 3 with four textures passes only if textures[3] is not
        /// null.
        /// </summary>
        public bool CanApplyExtension(ShipExtension extension)
        {
            if (extension == null || extension.shipType != m_type) return false;
            switch (extension.type)
            {
                case ShipExtension.ShipExtensionType.NamePlate: return nameplate != null;
                case ShipExtension.ShipExtensionType.Health: return shields != null;
                case ShipExtension.ShipExtensionType.Light: return lights != null && (m_type != ShipExtension.ShipType.Drakkar || customize != null);
                case ShipExtension.ShipExtensionType.Oars: return oars != null && m_ship != null;
                // ResistBlunt/ResistSlash are the canonical reward extensions.
                // The old Inventory/Inventory2 requirements remain defensive compatibility.
                case ShipExtension.ShipExtensionType.Inventory:
                case ShipExtension.ShipExtensionType.ResistBlunt:
                    // && binds tighter than ||, so this reads: a bag on any ship, or a Drakkar
                    // with a customize object.
                    return bag != null || m_type == ShipExtension.ShipType.Drakkar && customize != null;
                case ShipExtension.ShipExtensionType.Inventory2:
                case ShipExtension.ShipExtensionType.ResistSlash:
                    return m_type == ShipExtension.ShipType.Drakkar && customize != null;
                case ShipExtension.ShipExtensionType.Shelter: return m_type == ShipExtension.ShipType.Drakkar ? customize != null && roof != null : tent != null;
                case ShipExtension.ShipExtensionType.Anchor: return anchor != null;
                case ShipExtension.ShipExtensionType.Ram: return m_type == ShipExtension.ShipType.Drakkar && ram != null;
                case ShipExtension.ShipExtensionType.Armor: return armor != null;
                case ShipExtension.ShipExtensionType.Ropes: return (m_type == ShipExtension.ShipType.Holk || m_type == ShipExtension.ShipType.AshlandsDrakkar) && ropes != null;
                case ShipExtension.ShipExtensionType.PaintOne: return textures != null && (int)extension.decorType >= 0 && (int)extension.decorType < textures.Count && textures[(int)extension.decorType] != null;
                case ShipExtension.ShipExtensionType.Head: return m_type == ShipExtension.ShipType.Drakkar && HasHeadHierarchy();
                case ShipExtension.ShipExtensionType.Ramp:
                case ShipExtension.ShipExtensionType.Fishnet:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Reads the saved flag, not whether the oars object is currently visible.
        /// </summary>
        public bool isOarActive()
        {
            return GetBool(ShipExtension.ShipExtensionType.Oars);
        }

        // ---- Visuals ----

        private bool IsLocalExtensionStateSatisfied(ShipExtension.ShipExtensionType type)
        {
            // Used only to decide whether a cached type can be skipped. It mirrors what each Apply
            // method activates, so changing an Apply method means changing its case here too.
            switch (type)
            {
                case ShipExtension.ShipExtensionType.NamePlate: return nameplate != null && nameplate.activeSelf;
                case ShipExtension.ShipExtensionType.Health: return shields != null && shields.activeSelf;
                case ShipExtension.ShipExtensionType.Light: return lights != null && lights.activeSelf;
                case ShipExtension.ShipExtensionType.Oars: return oars != null && oars.activeSelf;
                case ShipExtension.ShipExtensionType.Inventory:
                case ShipExtension.ShipExtensionType.ResistBlunt:
                    // On a Drakkar, blunt resistance shows as barrels under customize/storage.
                    // Other ships use the bag object.
                    return m_type == ShipExtension.ShipType.Drakkar ? HasActiveStorageToken("barrell") : bag != null && bag.activeSelf;
                case ShipExtension.ShipExtensionType.Inventory2:
                case ShipExtension.ShipExtensionType.ResistSlash:
                    return m_type == ShipExtension.ShipType.Drakkar && HasActiveStorageToken("default");
                case ShipExtension.ShipExtensionType.Shelter:
                    return m_type == ShipExtension.ShipType.Drakkar
                        ? roof != null && roof.activeSelf && IsChildActive(customize != null ? customize.transform : null, "ShipTen2 (1)") && IsChildActive(customize != null ? customize.transform : null, "ShipTen2_beam")
                        : tent != null && tent.activeSelf;
                case ShipExtension.ShipExtensionType.Anchor: return anchor != null && anchor.activeSelf;
                case ShipExtension.ShipExtensionType.Ram: return ram != null && ram.activeSelf;
                case ShipExtension.ShipExtensionType.Armor: return armor != null && armor.activeSelf;
                case ShipExtension.ShipExtensionType.Ropes: return ropes != null && ropes.activeSelf;
                default: return false;
            }
        }

        /// <summary>
        /// Returns true when any active descendant of an active storage node sits in a branch whose
        /// name contains the token, ignoring branches with Shield in the name.
        /// </summary>
        private bool HasActiveStorageToken(string token)
        {
            if (customize == null || string.IsNullOrEmpty(token)) return false;
            Transform storage = customize.transform.Find("storage");
            if (storage == null || !storage.gameObject.activeSelf) return false;

            // Passing true includes inactive children, so nodes hidden by SetDrakkarStorageState
            // are still checked.
            Transform[] all = storage.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform node = all[i];
                if (node == null || node == storage || IsLegacyVanillaStorageShield(node, storage)) continue;
                if (!IsInStorageTokenBranch(node, storage, token) || !node.gameObject.activeSelf) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks up from the node, stopping before the storage root, and looks for the token in any
        /// name, ignoring case. Example: "Barrells_01/mesh" matches the token "barrell" through its
        /// parent.
        /// </summary>
        private static bool IsInStorageTokenBranch(Transform node, Transform storageRoot, string token)
        {
            if (node == null || storageRoot == null || string.IsNullOrEmpty(token)) return false;
            for (Transform cursor = node; cursor != null && cursor != storageRoot; cursor = cursor.parent)
            {
                if (cursor.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Same upward walk as above, but it looks for "Shield". Those branches are never shown or
        /// counted.
        /// </summary>
        private static bool IsLegacyVanillaStorageShield(Transform node, Transform storageRoot)
        {
            for (Transform cursor = node; cursor != null && cursor != storageRoot; cursor = cursor.parent)
            {
                if (cursor.name.IndexOf("Shield", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static void SetDrakkarStorageState(Transform storage, bool barrelsInstalled, bool cratesInstalled)
        {
            if (storage == null) return;

            // Deactivate the complete hierarchy first, then reveal only the
            // installed cargo variants; Shield branches stay hidden.
            storage.gameObject.SetActive(true);
            // The node list is gathered once with inactive children included, so both passes see
            // the same set of nodes.
            Transform[] all = storage.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform node = all[i];
                if (node == null || node == storage) continue;
                node.gameObject.SetActive(false);
            }
            for (int i = 0; i < all.Length; i++)
            {
                Transform node = all[i];
                if (node == null || node == storage || IsLegacyVanillaStorageShield(node, storage)) continue;

                // A node is shown when it or any ancestor below storage matches an installed
                // token. All descendants of a matching branch are therefore revealed along with
                // it.
                bool show = (barrelsInstalled && IsInStorageTokenBranch(node, storage, "barrell"))
                    || (cratesInstalled && IsInStorageTokenBranch(node, storage, "default"));
                if (show) node.gameObject.SetActive(true);
            }
            // With neither variant installed, the storage root itself is hidden again after being
            // forced active above.
            if (!barrelsInstalled && !cratesInstalled) storage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Checks activeSelf only, so a child counts as active even while a parent is hidden.
        /// </summary>
        private static bool IsChildActive(Transform root, string path)
        {
            Transform child = root != null ? root.Find(path) : null;
            return child != null && child.gameObject.activeSelf;
        }

        private bool ApplyOars()
        {
            // Ship types without tuning values below return false, which leaves the oars hidden
            // and the extension unapplied.
            if (oars == null || m_ship == null) return false;

            // --- set speed of ship with oars
            float rudderSpeed;
            float rudderRotation;
            float stearForce;
            switch (m_type)
            {
                case ShipExtension.ShipType.Knarr:
                case ShipExtension.ShipType.Snekke:
                    rudderSpeed = 2.3f;
                    rudderRotation = 40f;
                    stearForce = 0.2f;
                    break;
                case ShipExtension.ShipType.Karve:
                    rudderSpeed = 1.1f;
                    rudderRotation = 50f;
                    stearForce = 0.3f;
                    break;
                case ShipExtension.ShipType.Drakkar:
                    rudderSpeed = 1.1f;
                    rudderRotation = 50f;
                    stearForce = 1.1f;
                    break;
                case ShipExtension.ShipType.Holk:
                    rudderSpeed = 1.1f;
                    rudderRotation = 50f;
                    stearForce = 1.65f;
                    break;
                case ShipExtension.ShipType.AshlandsDrakkar:
                    rudderSpeed = 1.1f;
                    rudderRotation = 50f;
                    stearForce = 1.1f;
                    break;
                default:
                    return false;
            }
            // The rudder and steering values replace the Ship's own values; nothing restores them
            // if the oars are hidden later.
            oars.SetActive(true);
            m_ship.m_rudderSpeed = rudderSpeed;
            m_ship.m_rudderRotationMax = rudderRotation;
            m_ship.m_stearForce = stearForce;
            return true;
        }

        private bool ApplyLights()
        {
            if (lights == null) return false;
            lights.SetActive(true);
            // Other ship types only need the lights object. A Drakkar additionally lights its heat
            // lamp and the lamp under customize.
            if (m_type != ShipExtension.ShipType.Drakkar) return true;

            if (lampheat != null) lampheat.SetActive(true);

            // A missing TraderLamp, insects child or point light is skipped, and the result is
            // still true.
            Transform trader = FindChild(customize != null ? customize.transform : null, "TraderLamp");
            if (trader != null)
            {
                trader.gameObject.SetActive(true);
                Transform insects = trader.Find("insects");
                if (insects != null) insects.gameObject.SetActive(true);
                Transform pointLight = trader.Find("Point light");
                Light light = pointLight != null ? pointLight.GetComponent<Light>() : null;
                if (light != null)
                {
                    light.range = 6f;
                    light.intensity = 3f;
                }
            }
            return true;
        }

        private bool ApplyShields()
        {
            if (shields == null) return false;
            shields.SetActive(true);
            // Karve, Knarr and Snekke get 200; every other type gets 300.
            shieldHealth = m_type == ShipExtension.ShipType.Karve || m_type == ShipExtension.ShipType.Knarr || m_type == ShipExtension.ShipType.Snekke ? 200 : 300;
            CalculateHealth();
            return true;
        }

        private bool ApplyTent()
        {
            // Succeeds on a Drakkar if at least one of the four tent children exists. The roof is
            // activated either way, and 300 health is added.
            if (m_type == ShipExtension.ShipType.Drakkar)
            {
                if (customize == null || roof == null) return false;
                bool beam = SetChildActive(customize.transform, "ShipTen2 (1)", true);
                bool support = SetChildActive(customize.transform, "ShipTen2_beam", true);
                bool holders = SetChildActive(customize.transform, "ShipTentHolders", true);
                bool holders2 = SetChildActive(customize.transform, "ShipTentHolders (1)", true);
                roof.SetActive(true);
                tentHealth = 300;
                CalculateHealth();
                return beam || support || holders || holders2;
            }

            if (tent == null) return false;
            tent.SetActive(true);
            tentHealth = 200;
            CalculateHealth();
            return true;
        }

        private bool ApplySupply(int size)
        {
            // On a Drakkar both cargo variants are recomputed from the saved flags on every call,
            // so installing crates keeps barrels visible and the reverse. Example: size 2 with
            // ResistBlunt saved shows barrels and crates.
            if (m_type == ShipExtension.ShipType.Drakkar)
            {
                if (customize == null) return false;
                Transform storage = customize.transform.Find("storage");
                if (storage == null) return false;
                bool barrelsInstalled = (size == 1 || GetBool(ShipExtension.ShipExtensionType.ResistBlunt)) || GetBool(ShipExtension.ShipExtensionType.Inventory);
                bool cratesInstalled = (size == 2 || GetBool(ShipExtension.ShipExtensionType.ResistSlash)) || GetBool(ShipExtension.ShipExtensionType.Inventory2);
                SetDrakkarStorageState(storage, barrelsInstalled, cratesInstalled);
                if (size == 1)
                {
                    supplyHealth = 100;
                    // Barrels set blunt damage to Resistant, and crates set slash damage to
                    // Resistant; each adds 100 health.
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

            // Other ships only support the first variant, through the bag. Holk and
            // AshlandsDrakkar get 200 health, and the rest get 100.
            if (size != 1 || bag == null) return false;
            bag.SetActive(true);
            m_wearNtear.m_damages.m_blunt = HitData.DamageModifier.Resistant;
            supplyHealth = m_type == ShipExtension.ShipType.Holk || m_type == ShipExtension.ShipType.AshlandsDrakkar ? 200 : 100;
            CalculateHealth();
            return true;
        }

        private bool ApplyArmor()
        {
            if (armor == null) return false;
            armor.SetActive(true);
            // Armor sets pierce damage to VeryResistant. Drakkar and Holk get 200 health, and the
            // rest get 100.
            m_wearNtear.m_damages.m_pierce = HitData.DamageModifier.VeryResistant;
            armorHealth = m_type == ShipExtension.ShipType.Drakkar || m_type == ShipExtension.ShipType.Holk ? 200 : 100;
            CalculateHealth();
            return true;
        }

        private bool ApplyRopes()
        {
            // Ropes exist only on Holk and AshlandsDrakkar.
            if (ropes == null || (m_type != ShipExtension.ShipType.Holk && m_type != ShipExtension.ShipType.AshlandsDrakkar)) return false;
            ropes.SetActive(true);
            return true;
        }

        private bool ApplyRam()
        {
            if (m_type != ShipExtension.ShipType.Drakkar || ram == null) return false;

            ram.SetActive(true);
            ramHealth = 100;
            CalculateHealth();

            // Ram impact damage is set up only when the ram has a HitControler child. The ram
            // counts as applied either way.
            Transform hitController = ram.transform.Find("HitControler");
            if (hitController != null)
            {
                VehicleMovementDamagementDamage damage = GetComponent<VehicleMovementDamagementDamage>();
                // An existing movement-damage component is reused, so reapplying does not stack
                // components.
                if (damage == null) damage = gameObject.AddComponent<VehicleMovementDamagementDamage>();
                damage.m_runDamageObject = hitController.gameObject;
                damage.m_speedTreshold = 5f;
                damage.setup();
            }
            return true;
        }

        /// <summary>
        /// Example: base 1000 health and 2000 mass with shields 300 and tent 300 gives 1600 health
        /// and 2300 mass, because mass adds half of the listed bonuses.
        /// </summary>
        private void CalculateHealth()
        {
            if (m_wearNtear != null) m_wearNtear.m_health = baseHealth + shieldHealth + tentHealth + ramHealth + supplyHealth + supply2Health + armorHealth;
            if (m_body != null) m_body.mass = baseMass + (shieldHealth + tentHealth + ramHealth + supplyHealth + supply2Health) / 2f;
        }

        /// <summary>
        /// Fails for ids outside the texture list or with a null texture.
        /// </summary>
        private bool SetSailPattern(int id)
        {
            if (textures == null || id < 0 || id >= textures.Count || textures[id] == null) return false;
            GameObject target = ResolveLiveSailObject();
            if (target == null) return false;
            Renderer renderer = target.GetComponent<Renderer>();
            if (renderer == null) renderer = target.GetComponentInChildren<Renderer>(true);
            if (renderer == null) return false;
            // Renderer.material gives this renderer its own material instance, so other ships that
            // share the prefab material keep their sail.
            Material material = renderer.material;
            if (material == null) return false;
            Texture texture = textures[id];
            material.mainTexture = texture;
            // The texture is also written to the common main-texture properties that the shader
            // exposes, so the change shows under different shader setups.
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
            // Remembers the object that was actually painted, which ResolveLiveSailObject uses as
            // its second fallback.
            sail = target;
            return true;
        }

        /// <summary>
        /// Fallback order: the sail_full child of the Ship's sail object, then that object's own
        /// renderer, then any child renderer. After that come the cached sail field and finally the
        /// fixed path below the ship's visual. Returns null when all of these fail.
        /// </summary>
        private GameObject ResolveLiveSailObject()
        {
            if (m_ship == null) m_ship = GetComponent<Ship>();
            if (m_ship != null && m_ship.m_sailObject != null)
            {
                Transform sailFull = m_ship.m_sailObject.transform.Find("sail_full");
                if (sailFull != null) return sailFull.gameObject;
                if (m_ship.m_sailObject.GetComponent<Renderer>() != null) return m_ship.m_sailObject;
                Renderer child = m_ship.m_sailObject.GetComponentInChildren<Renderer>(true);
                if (child != null) return child.gameObject;
            }
            if (sail != null)
            {
                if (sail.GetComponent<Renderer>() != null) return sail;
                Renderer child = sail.GetComponentInChildren<Renderer>(true);
                if (child != null) return child.gameObject;
            }
            Transform vanillaSail = transform.Find("ship/visual/Mast/Sail/sail_full");
            return vanillaSail != null ? vanillaSail.gameObject : null;
        }

        private bool SetVikingHead(int id)
        {
            if (m_type != ShipExtension.ShipType.Drakkar || !HasHeadHierarchy()) return false;
            // The id indexes this array, so the valid ids are 0 to 3 and other values fail.
            string[] names = { "skull_head", "carnyx_head", "dragon_head", "oseberg_head" };
            if (id < 0 || id >= names.Length) return false;
            currentHeadName = names[id];

            Transform visual = transform.Find("ship/visual");
            Transform newHull = visual != null ? visual.Find("hull_new") : null;
            Transform wornHull = visual != null ? visual.Find("hull_worn") : null;
            Transform brokenHull = visual != null ? visual.Find("hull_broken") : null;
            // The chosen head is activated, and the others hidden, under each of the three hull
            // children, so the same head shows in every hull state.
            foreach (string name in names)
            {
                bool active = name == currentHeadName;
                SetChildActive(newHull, name, active);
                SetChildActive(wornHull, name, active);
                SetChildActive(brokenHull, name, active);
            }
            return true;
        }

        /// <summary>
        /// A head can be applied only if the visual object has all three hull children.
        /// </summary>
        private bool HasHeadHierarchy()
        {
            Transform visual = transform.Find("ship/visual");
            return visual != null && visual.Find("hull_new") != null && visual.Find("hull_worn") != null && visual.Find("hull_broken") != null;
        }

        /// <summary>
        /// Returns false only when the target is null, which the Apply methods use as their success
        /// result.
        /// </summary>
        private static bool SetActive(GameObject target, bool value)
        {
            if (target == null) return false;
            target.SetActive(value);
            return true;
        }

        private static Transform FindChild(Transform root, string path)
        {
            // Transform.Find accepts slash-separated paths relative to root. A null root returns
            // null instead of throwing.
            return root != null ? root.Find(path) : null;
        }

        private static bool SetChildActive(Transform root, string path, bool active)
        {
            Transform child = FindChild(root, path);
            if (child == null) return false;
            child.gameObject.SetActive(active);
            return true;
        }

        /// <summary>
        /// Matches type and decorType as an int. With duplicate entries, the first match in list
        /// order wins.
        /// </summary>
        private ShipExtension FindDecorExtension(ShipExtension.ShipExtensionType type, int id)
        {
            if (shipExtensions == null) return null;
            return shipExtensions.Find(x => x != null && x.type == type && (int)x.decorType == id);
        }

        /// <summary>
        /// Every ZDO read and write below goes through this check, so before the network is ready
        /// the reads return their fallbacks and the writes do nothing.
        /// </summary>
        private bool IsNetworkReady()
        {
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;
        }

        private bool GetBool(ShipExtension.ShipExtensionType type)
        {
            // Keys are the enum member names, so renaming a member orphans the flags already saved
            // under the old name.
            return IsNetworkReady() && m_nview.GetZDO().GetBool(type.ToString(), false);
        }

        private int GetInt(ShipExtension.ShipExtensionType type, int fallback)
        {
            return IsNetworkReady() ? m_nview.GetZDO().GetInt(type.ToString(), fallback) : fallback;
        }

        private void SetBool(ShipExtension.ShipExtensionType type, bool value)
        {
            // Does nothing on non-owners, so only the owner's commits reach the replicated state.
            if (IsNetworkReady() && m_nview.IsOwner()) m_nview.GetZDO().Set(type.ToString(), value);
        }

        private void SetInt(ShipExtension.ShipExtensionType type, int value)
        {
            if (IsNetworkReady() && m_nview.IsOwner()) m_nview.GetZDO().Set(type.ToString(), value);
        }

        public void Setup(string name)
        {
            // Stores the creator name under the standard creator key. Only the owner writes it,
            // and null becomes empty.
            if (IsNetworkReady() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creatorName, name ?? string.Empty);
        }

        public string GetCreator()
        {
            // Returns an empty string when no name is stored or the network is not ready.
            return IsNetworkReady() ? m_nview.GetZDO().GetString(ZDOVars.s_creatorName, string.Empty) : string.Empty;
        }

        private void OnShipDestroyed()
        {
            // Only the owner refunds, so each installed upgrade is dropped once rather than once
            // per connected peer.
            if (!IsNetworkReady() || !m_nview.IsOwner()) return;
            ReturnInstalledUpgradeMaterials();
        }

        /// <summary>
        /// Uses the same installed rules as IsInstalled, except that Ramp and Fishnet count as not
        /// installed and are never refunded.
        /// </summary>
        private void ReturnInstalledUpgradeMaterials()
        {
            if (shipExtensions == null) return;
            // Tracks refunded catalogue entries, so an entry listed twice is refunded only once.
            var refunded = new System.Collections.Generic.HashSet<ShipExtension>();
            foreach (var extension in shipExtensions)
            {
                if (extension == null || refunded.Contains(extension)) continue;
                bool installed;
                if (extension.type == ShipExtension.ShipExtensionType.PaintOne || extension.type == ShipExtension.ShipExtensionType.Head)
                {
                    // Only the decor entry that matches the saved id is refunded, not every sail
                    // or head in the catalogue.
                    installed = GetInt(extension.type, NoDecor) == (int)extension.decorType;
                }
                else if (extension.type == ShipExtension.ShipExtensionType.Ramp || extension.type == ShipExtension.ShipExtensionType.Fishnet)
                {
                    installed = false;
                }
                else if (extension.type == ShipExtension.ShipExtensionType.ResistBlunt)
                {
                    installed = GetBool(ShipExtension.ShipExtensionType.ResistBlunt) || GetBool(ShipExtension.ShipExtensionType.Inventory);
                }
                else if (extension.type == ShipExtension.ShipExtensionType.ResistSlash)
                {
                    installed = GetBool(ShipExtension.ShipExtensionType.ResistSlash) || GetBool(ShipExtension.ShipExtensionType.Inventory2);
                }
                else
                {
                    installed = GetBool(extension.type);
                }
                if (!installed) continue;
                DropRequirements(extension.m_requirements);
                refunded.Add(extension);
            }
        }

        /// <summary>
        /// Spawns one stack for each requirement at the ship's position and rotation, skipping
        /// entries with no item or with an amount of zero or less.
        /// </summary>
        private void DropRequirements(System.Collections.Generic.List<ShipExtension.Requirement> requirements)
        {
            if (requirements == null) return;
            foreach (var requirement in requirements)
            {
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0) continue;
                GameObject drop = UnityEngine.Object.Instantiate(requirement.m_resItem.gameObject, transform.position, transform.rotation);
                var item = drop.GetComponent<ItemDrop>();
                if (item != null)
                {
                    // Sets the stack size to the required amount before the drop is registered as
                    // a new item.
                    item.m_itemData.m_stack = Mathf.Max(1, requirement.m_amount);
                    ItemDrop.OnCreateNew(drop, false);
                }
            }
        }
    }
}
