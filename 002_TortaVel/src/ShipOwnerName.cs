/*
 * Shows a ship's name and owner, which are stored in the ship's networked ZDO, on a UI Text, and
 * lets the local player claim or rename the ship. A player's claim or rename is first applied
 * locally and marked as pending. It is then sent as an RPC to the ZDO owner, which checks it,
 * writes the ZDO and broadcasts an apply RPC to everybody. Update re-reads the ZDO every half
 * second. While a pending value still differs from the ZDO and is under ten seconds old, the
 * pending value is shown instead. RPC handlers are registered once, as soon as the ZNetView is
 * valid and has a ZDO.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TortaVel
{
    public sealed class ShipOwnerName : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// ZDO key for the ship name. Owner id and owner name use the shared ZDOVars keys.
        /// </summary>
        private const string ZdoKeyShipName = "ShipName";
        private const string RpcClaim = "ShipyardName_Claim";
        private const string RpcRename = "ShipyardName_Rename";
        private const string RpcApply = "ShipyardName_Apply";

        /// <summary>
        /// Seconds that a locally applied value overrides ZDO reads that disagree with it.
        /// </summary>
        private const float PendingTimeout = 10f;

        public Text m_textWidget;
        public ZNetView m_nview;
        public Ship m_ship;

        /// <summary>
        /// Cached display state. It is written only through ApplyState.
        /// </summary>
        private string m_shipName = string.Empty;
        private string m_ownerName = string.Empty;

        private long m_ownerId;

        private bool m_initialized;
        private float m_nextPoll;

        /// <summary>
        /// Pending values are compared field by field against each ZDO read in ReadFromZdo.
        /// </summary>
        private bool m_hasPending;
        private long m_pendingOwnerId;

        private string m_pendingOwnerName = string.Empty;
        private string m_pendingShipName = string.Empty;
        private float m_pendingUntil;

        /// <summary>
        /// Used both as the prompt limit and as the truncation length in SetText and RPC_Rename.
        /// </summary>
        public const int m_characterLimit = 100;

        /// <summary>
        /// Every lifecycle entry point rebinds and retries initialization, because the ship or
        /// ZNetView may not be ready yet.
        /// </summary>
        private void Awake()
        {
            RebindRuntimeReferences();
            TryInitialize();
        }

        private void Start()
        {
            RebindRuntimeReferences();
            TryInitialize();
            ReadFromZdo();
        }

        private void OnEnable()
        {
            RebindRuntimeReferences();
            TryInitialize();
            ReadFromZdo();
            // Schedules the first poll shortly after enabling instead of waiting the normal half
            // second.
            m_nextPoll = Time.time + 0.1f;
        }

        public void Configure(Ship ship, Text textWidget)
        {
            m_ship = ship;
            // The ZNetView comes from the ship, not from this object.
            m_nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            m_textWidget = textWidget;

            RebindRuntimeReferences();
            TryInitialize();
            ReadFromZdo();
        }

        /// <summary>
        /// Fills in only references that are still null, so values set by Configure or the
        /// inspector are kept.
        /// </summary>
        private void RebindRuntimeReferences()
        {
            if (m_ship == null)
                m_ship = GetComponentInParent<Ship>();

            if (m_nview == null && m_ship != null)
                m_nview = m_ship.GetComponent<ZNetView>();

            if (m_textWidget == null)
            {
                // The path is relative to this component's transform.
                Transform text = transform.Find("Canvas/Text");
                if (text != null)
                    m_textWidget = text.GetComponent<Text>();
            }
        }

        private void TryInitialize()
        {
            // Guards against registering the RPC handlers twice.
            if (m_initialized) return;

            RebindRuntimeReferences();
            // Stays uninitialized here. Update retries on every poll until the ZDO exists.
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null) return;

            m_nview.Register<long, string>(RpcClaim, RPC_Claim);
            m_nview.Register<long, string>(RpcRename, RPC_Rename);
            m_nview.Register<long, string, string>(RpcApply, RPC_Apply);

            m_initialized = true;
        }

        private void Update()
        {
            // Throttles ZDO reads to once every 0.5 seconds.
            if (Time.time < m_nextPoll) return;
            m_nextPoll = Time.time + 0.5f;

            RebindRuntimeReferences();
            TryInitialize();

            if (m_initialized)
                ReadFromZdo();
        }

        public string GetHoverName() => string.IsNullOrEmpty(m_shipName) ? "Ship" : m_shipName;

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!m_initialized)
                return string.Empty;

            // An owner id of 0 means unclaimed.
            if (m_ownerId == 0)
                return Localization.instance.Localize("Unclaimed ship\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_claim");

            string name = string.IsNullOrEmpty(m_shipName) ? "(no name)" : m_shipName;

            // Other players see the restricted text, which is not passed through Localize.
            if (!IsMine())
                return "Restricted\n" + name + "\n[Owner] " + m_ownerName;

            return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] Change Name") + "\n[Owner] " + m_ownerName;
        }

        public bool Interact(Humanoid human, bool repeat, bool alt)
        {
            // Only the local player's first press counts. Held-key repeats are ignored.
            if (repeat || human != Player.m_localPlayer) return false;

            TryInitialize();
            if (!m_initialized || Game.instance == null || Game.instance.GetPlayerProfile() == null) return false;

            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            string playerName = Game.instance.GetPlayerProfile().GetName();

            // A claim is shown immediately, then the method falls through and opens the name
            // prompt in the same press.
            if (m_ownerId == 0)
            {
                SetPending(playerId, playerName, m_shipName);
                ApplyState(playerId, playerName, m_shipName);
                m_nview.InvokeRPC(RpcClaim, playerId, playerName);
            }
            else if (m_ownerId != playerId)
            {
                // A ship owned by someone else cannot be renamed.
                return false;
            }

            if (TextInput.instance != null)
                TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetText() => m_shipName ?? string.Empty;

        public void SetText(string text)
        {
            TryInitialize();
            if (!m_initialized || Game.instance == null || Game.instance.GetPlayerProfile() == null) return;

            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            // Ownership is checked against the locally cached owner, which may still be a pending
            // value.
            if (m_ownerId != playerId) return;

            // For example, "  Sea Wolf  " becomes "Sea Wolf", and a 150-character string is cut to
            // its first 100 characters.
            text = (text ?? string.Empty).Trim();
            if (text.Length > m_characterLimit)
                text = text.Substring(0, m_characterLimit);

            SetPending(m_ownerId, m_ownerName, text);
            ApplyState(m_ownerId, m_ownerName, text);
            m_nview.InvokeRPC(RpcRename, playerId, text);
        }

        private void RPC_Claim(long sender, long playerId, string playerName)
        {
            // Only the peer that owns the ZDO acts on a claim. On other peers this returns without
            // doing anything.
            if (!m_nview.IsOwner()) return;

            ZDO zdo = m_nview.GetZDO();
            long current = zdo.GetLong(ZDOVars.s_owner, 0L);
            // A claim succeeds only when the ship is unclaimed or already belongs to the same
            // player. A rejected claimant keeps its pending value until the ten-second timeout,
            // then falls back to the ZDO.
            if (current != 0L && current != playerId) return;

            zdo.Set(ZDOVars.s_owner, playerId);
            zdo.Set(ZDOVars.s_ownerName, playerName ?? string.Empty);

            // Claiming keeps any name the ship already has.
            string shipName = zdo.GetString(ZdoKeyShipName, string.Empty);
            ApplyState(playerId, playerName, shipName);
            m_nview.InvokeRPC(ZNetView.Everybody, RpcApply, playerId, playerName ?? string.Empty, shipName);
        }

        private void RPC_Rename(long sender, long playerId, string shipName)
        {
            if (!m_nview.IsOwner()) return;

            ZDO zdo = m_nview.GetZDO();
            // A rename is refused unless the requested player id equals the stored owner.
            if (zdo.GetLong(ZDOVars.s_owner, 0L) != playerId) return;

            shipName = (shipName ?? string.Empty).Trim();
            if (shipName.Length > m_characterLimit)
                shipName = shipName.Substring(0, m_characterLimit);

            zdo.Set(ZdoKeyShipName, shipName);

            // The owner name comes from the ZDO, not from the request.
            string playerName = zdo.GetString(ZDOVars.s_ownerName, string.Empty);
            ApplyState(playerId, playerName, shipName);
            m_nview.InvokeRPC(ZNetView.Everybody, RpcApply, playerId, playerName, shipName);
        }

        private void RPC_Apply(long sender, long ownerId, string ownerName, string shipName)
        {
            // Marking the broadcast as pending keeps polls from showing older ZDO data until the
            // replicated ZDO catches up.
            SetPending(ownerId, ownerName, shipName);
            ApplyState(ownerId, ownerName, shipName);
        }

        private void SetPending(long ownerId, string ownerName, string shipName)
        {
            m_hasPending = true;
            m_pendingOwnerId = ownerId;
            m_pendingOwnerName = ownerName ?? string.Empty;
            m_pendingShipName = shipName ?? string.Empty;
            m_pendingUntil = Time.time + PendingTimeout;
        }

        private void ReadFromZdo()
        {
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null) return;

            ZDO zdo = m_nview.GetZDO();
            long ownerId = zdo.GetLong(ZDOVars.s_owner, 0L);
            string ownerName = zdo.GetString(ZDOVars.s_ownerName, string.Empty);
            string shipName = zdo.GetString(ZdoKeyShipName, string.Empty);

            if (m_hasPending)
            {
                // All three values must match for the pending state to be cleared.
                bool matches =
                    ownerId == m_pendingOwnerId &&
                    ownerName == m_pendingOwnerName &&
                    shipName == m_pendingShipName;

                if (matches)
                {
                    m_hasPending = false;
                }
                else if (Time.time < m_pendingUntil)
                {
                    // For example, a rename at t=5 is pending until t=15. A poll at t=5.5 that
                    // still reads the old name keeps showing the new one. If the ZDO still
                    // disagrees at t=15 or later, the pending value is dropped and the ZDO value
                    // is shown.
                    ApplyState(m_pendingOwnerId, m_pendingOwnerName, m_pendingShipName);
                    return;
                }
                else
                {
                    m_hasPending = false;
                }
            }

            ApplyState(ownerId, ownerName, shipName);
        }

        private void ApplyState(long ownerId, string ownerName, string shipName)
        {
            m_ownerId = ownerId;
            m_ownerName = ownerName ?? string.Empty;
            m_shipName = shipName ?? string.Empty;

            // The widget text is only assigned when it actually changes.
            if (m_textWidget != null && m_textWidget.text != m_shipName)
                m_textWidget.text = m_shipName;
        }

        private bool IsMine()
        {
            // Returns false when there is no game or no profile, so the hover then shows the
            // restricted text.
            return Game.instance != null &&
                   Game.instance.GetPlayerProfile() != null &&
                   Game.instance.GetPlayerProfile().GetPlayerID() == m_ownerId;
        }
    }
}
