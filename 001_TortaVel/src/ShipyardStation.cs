/*
 * A Unity component for a build piece that lets a player pull a lever to spend a container's items
 * on a ship upgrade for a nearby ship. Using the switch sends a request RPC. The handler checks
 * the container and starts the CollectToBuild coroutine. The coroutine animates the lever on every
 * client and picks the first craftable conversion that fits an eligible ship within range. It then
 * installs the upgrade, consumes the items, and answers with a numeric code that
 * RPC_ShipyardRespons turns into an on-screen message. Every initialized station is listed in the
 * static m_allAreas registry. Range checks, connection effects and IsInRange all scan that
 * registry and the shared m_ships list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TortaVel
{
    public sealed class ShipyardStation : MonoBehaviour
    {
        /// <summary>
        /// ZDO bool that IsEnabled reads, treating a missing key as enabled.
        /// </summary>
        private const string ZdoKeyEnabled   = "enabled";
        /// <summary>
        /// RPC names must be the same on every peer, because Register and InvokeRPC match handlers
        /// by these strings.
        /// </summary>
        private const string RpcRequestLaunch = "RPC_RequestShipyardLaunch";
        private const string RpcResponse      = "RPC_ShipyardRespons";
        private const string RpcLeverPull     = "RPC_AnimateShipLever";
        private const string RpcLeverReturn   = "RPC_AnimateShipLeverReturn";

        [Header("Refs")]
        public Switch m_switch;
        public Container m_container;
        public Animator m_leverAnim;
        public CircleProjector m_areaMarker;
        public GameObject m_connectEffect;
        public GameObject m_inRangeEffect;

        [Header("Effects/Timing")]
        public float m_effectDelayMin = 0.2f;
        public float m_effectDelayMax = 0.5f;

        [Header("Range")]
        public float m_radius = 30f;
        /// <summary>
        /// Seconds a result of GetConnectedAreas stays cached before the search runs again.
        /// </summary>
        public float m_updateConnectionsInterval = 5f;

        [Header("Conversion")]
        public List<ShipExtension> m_conversions = new List<ShipExtension>();

        private readonly List<GameObject> m_connectionInstances = new List<GameObject>();
        private readonly List<ShipyardStation> m_connectedAreas = new List<ShipyardStation>();

        /// <summary>
        /// Candidate ships scanned by CollectToBuild and HasAnyShipInStationRadius; entries may be
        /// null or inactive and are filtered out at each use.
        /// </summary>
        public static readonly List<ShipExtensionManager> m_ships = new List<ShipExtensionManager>();
        /// <summary>
        /// Registry of initialized stations; OnDisable and OnDestroy remove them, and the registry
        /// drives range and connection queries.
        /// </summary>
        private static readonly List<ShipyardStation> m_allAreas = new List<ShipyardStation>();

        /// <summary>
        /// Starts far in the past, so the first GetConnectedAreas call always refreshes (Time.time
        /// + 1000 &gt; 5).
        /// </summary>
        private float m_connectionUpdateTime = -1000f;
        /// <summary>
        /// Visited flag for the breadth-first search in GetAllConnectedAreas; it is reset on every
        /// registered station before each search.
        /// </summary>
        private bool m_tempChecked = false;
        private ZNetView m_nview;
        private WearNTear m_wearNtear;
        /// <summary>
        /// True while a collection coroutine runs, so overlapping requests get code 4.
        /// </summary>
        private bool isInUse = false;
        private bool m_initialized = false;
        private bool m_switchHooked = false;
        private bool m_damageHooked = false;
        private Coroutine _collectRoutine = null;

        private void Awake()
        {
            // Awake, Start and OnEnable all try to initialize, because the ZNetView or its ZDO may
            // not be ready yet; m_initialized makes later calls no-ops.
            RebindRuntimeReferences();
            TryInitialize();
        }

        private void Start()
        {
            RebindRuntimeReferences();
            TryInitialize();
        }

        private void OnEnable()
        {
            RebindRuntimeReferences();
            TryInitialize();

            // OnDisable removes the station from the registry, so re-enabling an initialized
            // station has to add it back here.
            if (m_initialized && !m_allAreas.Contains(this))
                m_allAreas.Add(this);
        }

        private void OnDisable()
        {
            m_allAreas.Remove(this);

            // Pending timed calls are cancelled before running them now, so a late Invoke cannot
            // fire on a disabled object.
            CancelInvoke(nameof(HideMarker));
            CancelInvoke(nameof(StopConnectionEffects));

            HideMarker();
            StopConnectionEffects();

            if (_collectRoutine != null)
            {
                StopCoroutine(_collectRoutine);
                _collectRoutine = null;
            }

            // Releases the container only if this station was mid-collection, and leaves a lock
            // held by anything else alone.
            if (m_container != null && isInUse)
                m_container.SetInUse(false);

            isInUse = false;
        }

        /// <summary>
        /// Fills only references that are still null, looking up child objects by fixed names, so
        /// values set in the inspector are kept.
        /// </summary>
        private void RebindRuntimeReferences()
        {
            if (m_nview == null)
                m_nview = GetComponent<ZNetView>();

            if (m_wearNtear == null)
                m_wearNtear = GetComponent<WearNTear>();

            if (m_switch == null)
            {
                Transform t = transform.Find("switch");
                if (t != null)
                    m_switch = t.GetComponent<Switch>();
            }

            if (m_container == null)
            {
                Transform t = transform.Find("container");
                if (t != null)
                    m_container = t.GetComponent<Container>();
            }

            if (m_leverAnim == null)
            {
                Transform t = transform.Find("Lever");
                if (t != null)
                    m_leverAnim = t.GetComponent<Animator>();
            }

            if (m_areaMarker == null)
            {
                Transform t = transform.Find("AreaMarker");
                if (t != null)
                    m_areaMarker = t.GetComponent<CircleProjector>();
            }

            if (m_inRangeEffect == null)
            {
                Transform t = transform.Find("InRangeIndicator");
                if (t != null)
                    m_inRangeEffect = t.gameObject;
            }

            // Keep the serialized list/instance-owned conversion list when it exists.
            // Only fall back to the loaded static list if this instance has no conversions.
            if ((m_conversions == null || m_conversions.Count == 0) && Launch.list != null && Launch.list.Count > 0)
                m_conversions = Launch.list;
        }

        private void TryInitialize()
        {
            if (m_initialized)
                return;

            // Runs RPC registration and event hooks once, and only after the network view has a
            // valid ZDO; until then each lifecycle call retries.
            RebindRuntimeReferences();

            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null)
                return;

            // The hooked flags stop repeated subscriptions and tell OnDestroy which handlers it
            // must detach.
            if (!m_switchHooked && m_switch != null)
            {
                m_switch.m_onUse += OnCollectToBuild;
                m_switch.m_onHover += GetLeverHoverText;
                m_switchHooked = true;
            }

            if (!m_damageHooked && m_wearNtear != null)
            {
                m_wearNtear.m_onDamaged += OnDamaged;
                m_damageHooked = true;
            }

            if (m_areaMarker != null)
                m_areaMarker.m_radius = m_radius;

            if (m_inRangeEffect != null)
                m_inRangeEffect.SetActive(false);

            if (!m_allAreas.Contains(this))
                m_allAreas.Add(this);

            m_nview.Register(RpcRequestLaunch, new Action<long>(RPC_RequestShipyardLaunch));
            m_nview.Register<int>(RpcResponse, new Action<long, int>(RPC_ShipyardRespons));
            m_nview.Register(RpcLeverPull, new Action<long>(RPC_AnimateShipLever));
            m_nview.Register(RpcLeverReturn, new Action<long>(RPC_AnimateShipLeverReturn));

            // The marker starts visible and is hidden after two seconds.
            Invoke(nameof(HideMarker), 2f);
            m_initialized = true;
        }

        private void OnDestroy()
        {
            m_allAreas.Remove(this);

            // Unsubscribes so the switch and WearNTear stop holding callbacks into a destroyed
            // station.
            if (m_switchHooked && m_switch != null)
            {
                m_switch.m_onUse -= OnCollectToBuild;
                m_switch.m_onHover -= GetLeverHoverText;
                m_switchHooked = false;
            }

            if (m_damageHooked && m_wearNtear != null)
            {
                m_wearNtear.m_onDamaged -= OnDamaged;
                m_damageHooked = false;
            }

            if (m_container != null && isInUse)
                m_container.SetInUse(false);

            isInUse = false;
            StopConnectionEffects();
        }

        public string GetLeverHoverText()
        {
            return Localization.instance.Localize(
                "[<color=yellow><b>$KEY_Use</b></color>] Upgrade Ship");
        }

        /// <summary>
        /// Returns true once the launch request is sent; the actual checks happen in
        /// RPC_RequestShipyardLaunch.
        /// </summary>
        private bool OnCollectToBuild(Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (m_nview == null || !m_nview.IsValid())
                return false;

            m_nview.InvokeRPC(RpcRequestLaunch);
            return true;
        }

        /// <summary>
        /// Rejects in order: no container (code 2), container or station busy (4), empty inventory
        /// (3). Otherwise it starts CollectToBuild for the requester.
        /// </summary>
        private void RPC_RequestShipyardLaunch(long sender)
        {
            long uid = sender;
            ZLog.Log("[SHIPYARD] Player " + uid + " wants to use shipyard " + gameObject.name);

            // ShowAreaMarker cancels any pending hide, so the hide is scheduled again right after.
            ShowAreaMarker();
            Invoke(nameof(HideMarker), 2f);

            if (m_container == null)
            {
                m_nview.InvokeRPC(uid, RpcResponse, 2);
                return;
            }

            if (m_container.IsInUse() || isInUse)
            {
                m_nview.InvokeRPC(uid, RpcResponse, 4);
                return;
            }

            if (m_container.GetInventory() == null || m_container.GetInventory().NrOfItems() == 0)
            {
                m_nview.InvokeRPC(uid, RpcResponse, 3);
                return;
            }

            // Stops any previous coroutine so only one collection runs per station.
            if (_collectRoutine != null)
                StopCoroutine(_collectRoutine);

            _collectRoutine = StartCoroutine(CollectToBuild(uid));
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void UpdateStatus()
        {
        }

        public void ShowAreaMarker()
        {
            if (m_areaMarker == null)
                return;

            m_areaMarker.gameObject.SetActive(true);
            CancelInvoke(nameof(HideMarker));
        }

        private void HideMarker()
        {
            if (m_areaMarker != null)
                m_areaMarker.gameObject.SetActive(false);
        }

        private void OnDamaged()
        {
        }

        /// <summary>
        /// Uses the cached transitive connection set, not just direct neighbours, and flashes
        /// effects on this station and on each connected one.
        /// </summary>
        public void PokeConnectionEffects()
        {
            List<ShipyardStation> areas = GetConnectedAreas();
            StartConnectionEffects();

            for (int i = 0; i < areas.Count; i++)
                areas[i].StartConnectionEffects();
        }

        /// <summary>
        /// Links are drawn to every other registered station whose position lies inside this
        /// station's radius, whether or not it is enabled.
        /// </summary>
        private void StartConnectionEffects()
        {
            List<ShipyardStation> connectedAreas = new List<ShipyardStation>();

            for (int i = 0; i < m_allAreas.Count; i++)
            {
                ShipyardStation other = m_allAreas[i];

                if (other == null || other == this)
                    continue;

                if (IsInside(other.transform.position, 0f))
                    connectedAreas.Add(other);
            }

            if (m_connectEffect == null)
                return;

            Vector3 from = transform.position + Vector3.up * 1.4f;

            // Effect objects are recreated only when the link count changes; otherwise the
            // existing ones are just repositioned.
            if (m_connectionInstances.Count != connectedAreas.Count)
            {
                StopConnectionEffects();

                for (int i = 0; i < connectedAreas.Count; i++)
                {
                    GameObject fx = Instantiate(m_connectEffect, from, Quaternion.identity, transform);
                    m_connectionInstances.Add(fx);
                }
            }

            for (int i = 0; i < connectedAreas.Count && i < m_connectionInstances.Count; i++)
            {
                // Each effect is a beam from 1.4 units above this station to 1.4 units above the
                // target. Its z scale is the distance, so at 20 units apart the scale is (1, 1,
                // 20).
                Vector3 to = connectedAreas[i].transform.position + Vector3.up * 1.4f;
                Vector3 dir = to - from;

                // A near-zero direction would make LookRotation degenerate, so forward is used
                // instead.
                if (dir.sqrMagnitude < 0.0001f)
                    dir = Vector3.forward;

                Quaternion rot = Quaternion.LookRotation(dir.normalized);

                GameObject fxObj = m_connectionInstances[i];
                fxObj.transform.position = from;
                fxObj.transform.rotation = rot;
                fxObj.transform.localScale = new Vector3(1f, 1f, dir.magnitude);
            }

            CancelInvoke(nameof(StopConnectionEffects));
            // Effects are short flashes; each call pushes the removal back by 0.3 seconds.
            Invoke(nameof(StopConnectionEffects), 0.3f);
        }

        private void StopConnectionEffects()
        {
            for (int i = 0; i < m_connectionInstances.Count; i++)
            {
                if (m_connectionInstances[i] != null)
                    Destroy(m_connectionInstances[i]);
            }

            m_connectionInstances.Clear();
        }

        /// <summary>
        /// Returns the shared m_connectedAreas list itself, which a later refresh clears and
        /// refills.
        /// </summary>
        private List<ShipyardStation> GetConnectedAreas(bool forceUpdate = false)
        {
            if (forceUpdate || Time.time - m_connectionUpdateTime > m_updateConnectionsInterval)
            {
                m_connectedAreas.Clear();
                GetAllConnectedAreas(m_connectedAreas);
                m_connectionUpdateTime = Time.time;
            }

            return m_connectedAreas;
        }

        /// <summary>
        /// Breadth-first search over enabled stations. A station joins when the current station's
        /// position lies inside its radius, so chains extend reach. With radius 30, B at 20 from A
        /// and C at 45 from A but 20 from B, the search from A finds B, then C through B. The
        /// starting station is not added to the result.
        /// </summary>
        private void GetAllConnectedAreas(List<ShipyardStation> areas)
        {
            Queue<ShipyardStation> queue = new Queue<ShipyardStation>();
            queue.Enqueue(this);

            for (int i = 0; i < m_allAreas.Count; i++)
            {
                if (m_allAreas[i] != null)
                    m_allAreas[i].m_tempChecked = false;
            }

            m_tempChecked = true;

            while (queue.Count > 0)
            {
                ShipyardStation current = queue.Dequeue();

                for (int i = 0; i < m_allAreas.Count; i++)
                {
                    ShipyardStation other = m_allAreas[i];

                    if (other == null || other.m_tempChecked)
                        continue;

                    if (!other.IsEnabled())
                        continue;

                    if (other.IsInside(current.transform.position, 0f))
                    {
                        other.m_tempChecked = true;
                        queue.Enqueue(other);
                        areas.Add(other);
                    }
                }
            }
        }

        private bool IsInside(Vector3 point, float extraRadius)
        {
            // Strict comparison on horizontal distance only; height is ignored.
            return Utils.DistanceXZ(transform.position, point) < m_radius + extraRadius;
        }

        public bool IsEnabled()
        {
            // A station without a valid ZDO counts as disabled; a ZDO without the key counts as
            // enabled.
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZdoKeyEnabled, true);
        }

        /// <summary>
        /// Returns the first enabled station in registry order whose radius, widened by radius,
        /// contains the piece's position, or null if none does.
        /// </summary>
        public static ShipyardStation IsInRange(GameObject piece, float radius = 0f)
        {
            if (piece == null)
                return null;

            Vector3 point = piece.transform.position;

            for (int i = 0; i < m_allAreas.Count; i++)
            {
                ShipyardStation area = m_allAreas[i];

                if (area == null)
                    continue;

                if (!area.IsEnabled())
                    continue;

                if (area.IsInside(point, radius))
                    return area;
            }

            return null;
        }

        private IEnumerator CollectToBuild(long uid)
        {
            // Set before any yield, so requests arriving during the lever animation are rejected
            // as busy.
            isInUse = true;

            m_nview.InvokeRPC(ZNetView.Everybody, RpcLeverPull);
            yield return new WaitForSeconds(UnityEngine.Random.Range(m_effectDelayMin, m_effectDelayMax));
            m_nview.InvokeRPC(ZNetView.Everybody,RpcLeverReturn);
            // State can change during the wait, so the view and container are checked again before
            // continuing.
            if (m_nview == null || !m_nview.IsValid() || m_container == null || m_container.IsInUse())
            {
                if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC(uid, RpcResponse, m_container == null ? 2 : 4);
                isInUse = false;
                _collectRoutine = null;
                yield break;
            }

            Inventory inventory = m_container.GetInventory();
            if (inventory == null)
            {
                m_nview.InvokeRPC(uid, RpcResponse, 2);
                isInUse = false;
                _collectRoutine = null;
                yield break;
            }

            ShipExtension chosen = null;
            ShipExtensionManager targetShip = null;
            bool hasCraftableUpgrade = false;

            // Tries conversions in order and, for each craftable one, ships in m_ships order; the
            // first matching pair is used.
            for (int c = 0; c < m_conversions.Count; c++)
            {
                ShipExtension candidate = m_conversions[c];
                if (candidate == null || !candidate.CanCraft(inventory))
                    continue;

                hasCraftableUpgrade = true;

                for (int s = 0; s < m_ships.Count; s++)
                {
                    ShipExtensionManager candidateShip = m_ships[s];

                    if (candidateShip == null || !candidateShip.isActiveAndEnabled || !candidateShip.gameObject.activeInHierarchy || candidateShip.m_nview == null || candidateShip.m_nview.GetZDO() == null)
                        continue;

                    if (!IsShipInStationRadius(candidateShip))
                        continue;

                    if (!ValidateShipToExtension(candidateShip, candidate))
                        continue;

                    chosen = candidate;
                    targetShip = candidateShip;
                    break;
                }

                if (targetShip != null)
                    break;
            }

            if (chosen == null || targetShip == null)
            {
                // Code 2 if nothing in the container is craftable. Code 5 if no ship is within
                // radius. Code 6 if ships are near but none accept any craftable upgrade.
                int failureAnswer = !hasCraftableUpgrade ? 2 : !HasAnyShipInStationRadius() ? 5 : 6;
                m_nview.InvokeRPC(uid, RpcResponse, failureAnswer);
                isInUse = false;
                _collectRoutine = null;
                Invoke(nameof(HideMarker), 2f);
                yield break;
            }

            // Re-check the selected pair immediately before applying/consuming.
            // This protects against a ship moving, dying, or being transformed while
            // the leaver animation is active.
            if (!chosen.CanCraft(inventory) || !ValidateShipToExtension(targetShip, chosen))
            {
                m_nview.InvokeRPC(uid, RpcResponse, 6);
                isInUse = false;
                _collectRoutine = null;
                yield break;
            }

            // The container is marked in use while the upgrade is installed and items are removed.
            m_container.SetInUse(true);

            // Installation runs before consumption; if removal then fails, the upgrade stays and
            // code 8 is sent.
            bool installed = targetShip.TryInstallFromShipyard(chosen);
            int answer;

            if (!installed)
            {
                answer = 7;
            }
            else if (!ConsumeRequirements(inventory, chosen))
            {
                Debug.LogError("[TortaVel] Upgrade was applied but validated requirements could not be consumed: " + chosen.type);
                answer = 8;
            }
            else
            {
                answer = 1;
            }

            m_container.SetInUse(false);
            isInUse = false;
            _collectRoutine = null;
            m_nview.InvokeRPC(uid, RpcResponse, answer);
            Invoke(nameof(HideMarker), 2f);
        }

        /// <summary>
        /// Rebinds the ship before comparing types, then requires the ship type to match the
        /// schematic's.
        /// </summary>
        private bool ValidateShipToExtension(ShipExtensionManager ship, ShipExtension extension)
        {
            if (ship == null || extension == null || ship.m_nview == null || !ship.m_nview.IsValid() || ship.m_nview.GetZDO() == null)
                return false;

            Launch.TryRebindShipInstance(ship);

            if (ship.m_type != extension.shipType)
            {
                Debug.LogWarning("[TortaVel] Upgrade target mismatch: ship='" + ship.gameObject.name + "' managerType=" + ship.m_type + " schematicType=" + extension.shipType + " upgrade=" + extension.type + ".");
                return false;
            }

            // Paint is a one-time upgrade. Once painted, the schematic must no longer be offered for that ship.
            if (extension.type == ShipExtension.ShipExtensionType.PaintOne ||
                extension.type == ShipExtension.ShipExtensionType.Head)
            {
                return !ship.IsInstalled(extension);
            }

            if (!ship.CanApplyExtension(extension))
                return false;

            return !ship.IsInstalled(extension);
        }

        private bool IsShipInStationRadius(ShipExtensionManager ship)
        {
            if (ship == null || ship.gameObject == null)
                return false;

            return Utils.DistanceXZ(transform.position, ship.transform.position) <= m_radius;
        }

        private bool HasAnyShipInStationRadius()
        {
            for (int i = 0; i < m_ships.Count; i++)
            {
                ShipExtensionManager candidate = m_ships[i];

                if (candidate == null || !candidate.isActiveAndEnabled || !candidate.gameObject.activeInHierarchy || candidate.m_nview == null || !candidate.m_nview.IsValid())
                    continue;

                if (IsShipInStationRadius(candidate))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sums amounts per shared item name, so two requirements of 5 and 3 for the same name need
        /// 8. A null, empty or non-positive requirement fails before anything is removed.
        /// </summary>
        private static bool ConsumeRequirements(Inventory inventory, ShipExtension extension)
        {
            if (inventory == null || extension == null || !extension.CanCraft(inventory))
                return false;

            // Consume by SharedData.m_name.
            Dictionary<string, int> required = new Dictionary<string, int>();

            foreach (ShipExtension.Requirement req in extension.m_requirements)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0 || req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null)
                    return false;

                string name = req.m_resItem.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(name))
                    return false;

                int current;
                required.TryGetValue(name, out current);
                required[name] = current + req.m_amount;
            }

            foreach (KeyValuePair<string, int> req in required)
            {
                // Each name's removal is checked by counting before and after; anything other than
                // an exact drop of the required amount returns false.
                int before = CountItemsBySharedName(inventory, req.Key);

                if (before < req.Value)
                    return false;

                inventory.RemoveItem(req.Key, req.Value, -1, true);

                int after = CountItemsBySharedName(inventory, req.Key);
                if (after != before - req.Value)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sums stack sizes of all items whose shared name matches exactly, so split stacks count
        /// together.
        /// </summary>
        private static int CountItemsBySharedName(Inventory inventory, string sharedName)
        {
            if (inventory == null || string.IsNullOrEmpty(sharedName))
                return 0;

            int total = 0;

            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                if (item != null && item.m_stack > 0 && item.m_shared != null && item.m_shared.m_name == sharedName)
                    total += item.m_stack;
            }

            return total;
        }
        private void RPC_ShipyardRespons(long sender, int code)
        {
            // Only a peer with a local player shows the message.
            if (!Player.m_localPlayer)
                return;

            string text;
            switch (code)
            {
            case 1:
                text = "Upgrade Added";
                break;
            case 2:
                text = "Wrong resource amount - failed to upgrade";
                break;
            case 3:
                text = "Cargo is empty";
                break;
            case 4:
                text = "Shipyard is in use";
                break;
            case 5:
                text = "No Ship in range";
                break;
            case 6:
                text = "There is no ship available for that upgrade";
                break;
            case 7:
                text = "Upgrade failed";
                break;
            case 8:
                text = "Upgrade was applied but resource consumption failed - check server log";
                break;
            default:
                text = "Something went wrong";
                break;
            }

            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }
        
        /// <summary>
        /// Drives the animator's "Pulled" bool; it is sent to everybody so all clients see the
        /// lever move.
        /// </summary>
        private void RPC_AnimateShipLever(long sender)
        {
            if (m_leverAnim != null)
                m_leverAnim.SetBool("Pulled", true);
        }

        private void RPC_AnimateShipLeverReturn(long sender)
        {
            if (m_leverAnim != null)
                m_leverAnim.SetBool("Pulled", false);
        }
    }
}
