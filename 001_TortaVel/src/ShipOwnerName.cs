/*
 * Shows a player-chosen ship name on a text widget and keeps it the same on every peer. Using it
 * opens the game's text input. SetText trims and caps the name, shows it at once and asks the
 * owner of the ZNetView to store it in the ZDO; the owner then broadcasts it to everyone. Each
 * name set locally or received by broadcast is held as pending for ten seconds. During that time
 * the half-second poll shows it instead of a ZDO value that has not caught up. RPCs are registered
 * only once the ZNetView is valid with a ZDO.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TortaVel
{
    public sealed class ShipOwnerName : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        private const string RpcRename = "ShipyardName_Rename";
        private const string RpcApply = "ShipyardName_Apply";
        private const float PendingTimeout = 10f;

        /// <summary>
        /// The owner writes the name under this hashed int key, and every read uses the same key.
        /// </summary>
        private static readonly int ZdoKeyShipName = BrivovelHashCompat.StableHash("ShipName");
        /// <summary>
        /// Maximum name length in characters, used both by the input box and by SanitizeName.
        /// </summary>
        public const int m_characterLimit = 100;

        public Text m_textWidget;
        public ZNetView m_nview;
        public Ship m_ship;

        private string m_shipName = string.Empty;
        /// <summary>
        /// Pending name with its expiry time; see ReadFromZdo for how it competes with the ZDO
        /// value.
        /// </summary>
        private string m_pendingShipName = string.Empty;
        private bool m_initialized;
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
            // Reads the ZDO here so the widget shows the stored name as soon as the references
            // resolve.
            ReadFromZdo();
        }

        private void OnEnable()
        {
            RebindRuntimeReferences();
            TryInitialize();
            ReadFromZdo();
            CancelInvoke(nameof(PollState));
            // Cancelling first prevents duplicate polls after re-enabling; polling starts after
            // 0.1 s and repeats every 0.5 s.
            InvokeRepeating(nameof(PollState), 0.1f, 0.5f);
        }

        private void OnDisable()
        {
            CancelInvoke(nameof(PollState));
        }

        /// <summary>
        /// Takes the ZNetView from the given ship; with a null ship, rebinding looks for a parent
        /// Ship instead.
        /// </summary>
        public void Configure(Ship ship, Text textWidget)
        {
            m_ship = ship;
            m_nview = ship != null ? ship.GetComponent<ZNetView>() : null;
            m_textWidget = textWidget;
            RebindRuntimeReferences();
            TryInitialize();
            ReadFromZdo();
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

            if (m_textWidget == null)
            {
                // Falls back to a Text component on the child path Canvas/Text when no widget was
                // assigned.
                Transform textTransform = transform.Find("Canvas/Text");
                if (textTransform != null)
                {
                    m_textWidget = textTransform.GetComponent<Text>();
                }
            }
        }

        /// <summary>
        /// Registers the rename and apply handlers once, and only after a valid ZDO exists.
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

            m_nview.Register<string>(RpcRename, RPC_Rename);
            m_nview.Register<string>(RpcApply, RPC_Apply);
            m_initialized = true;
        }

        private void PollState()
        {
            RebindRuntimeReferences();
            TryInitialize();
            if (m_initialized)
            {
                ReadFromZdo();
            }
        }

        public string GetHoverName()
        {
            // An empty name shows as Ship in the hover title.
            return string.IsNullOrEmpty(m_shipName) ? "Ship" : m_shipName;
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            // Shows no prompt until the RPCs are registered, because Interact refuses until then.
            if (!m_initialized)
            {
                return string.Empty;
            }

            string display = string.IsNullOrEmpty(m_shipName) ? "(no name)" : m_shipName;
            return Localization.instance.Localize(display + "\n[<color=yellow><b>$KEY_Use</b></color>] Change Name");
        }

        public bool Interact(Humanoid human, bool repeat, bool alt)
        {
            // Ignores held presses and anyone other than the local player.
            if (repeat || human != Player.m_localPlayer)
            {
                return false;
            }

            TryInitialize();
            if (!m_initialized || TextInput.instance == null)
            {
                return false;
            }

            // Passes this component as the TextReceiver that gets the entered text through
            // SetText.
            TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetText()
        {
            return m_shipName ?? string.Empty;
        }

        /// <summary>
        /// Shows the sanitized name locally and marks it pending before sending it to the owner.
        /// The widget therefore changes at once, and polls do not revert it while the owner writes
        /// the ZDO.
        /// </summary>
        public void SetText(string text)
        {
            TryInitialize();
            if (!m_initialized)
            {
                return;
            }

            text = SanitizeName(text);
            SetPending(text);
            ApplyState(text);
            m_nview.InvokeRPC(RpcRename, text);
        }

        /// <summary>
        /// Only the owner stores the name. Sanitizing again keeps the stored value within the trim
        /// and length rules, whatever the sender passed. The owner then updates its own widget and
        /// broadcasts the name.
        /// </summary>
        private void RPC_Rename(long sender, string shipName)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }

            shipName = SanitizeName(shipName);
            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            zdo.Set(ZdoKeyShipName, shipName);
            ApplyState(shipName);
            m_nview.InvokeRPC(ZNetView.Everybody, RpcApply, shipName);
        }

        /// <summary>
        /// Every peer marks the broadcast name as pending and shows it right away.
        /// </summary>
        private void RPC_Apply(long sender, string shipName)
        {
            shipName = SanitizeName(shipName);
            SetPending(shipName);
            ApplyState(shipName);
        }

        /// <summary>
        /// Null becomes empty, surrounding whitespace is trimmed, and anything past 100 characters
        /// is cut: a 120-character name keeps its first 100.
        /// </summary>
        private static string SanitizeName(string text)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length > m_characterLimit)
            {
                text = text.Substring(0, m_characterLimit);
            }

            return text;
        }

        private void SetPending(string shipName)
        {
            m_hasPending = true;
            m_pendingShipName = shipName ?? string.Empty;
            m_pendingUntil = Time.time + PendingTimeout;
        }

        /// <summary>
        /// Shows the ZDO name unless a pending name differs from it and is under ten seconds old. A
        /// matching ZDO value or an expired timeout clears the pending name.
        /// </summary>
        private void ReadFromZdo()
        {
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null)
            {
                return;
            }

            string replicated = m_nview.GetZDO().GetString(ZdoKeyShipName, string.Empty);
            if (m_hasPending)
            {
                if (replicated == m_pendingShipName)
                {
                    m_hasPending = false;
                }
                else if (Time.time < m_pendingUntil)
                {
                    ApplyState(m_pendingShipName);
                    return;
                }
                else
                {
                    m_hasPending = false;
                }
            }

            ApplyState(replicated);
        }

        private void ApplyState(string shipName)
        {
            m_shipName = shipName ?? string.Empty;
            // Writes the widget only when its text differs, so frequent polls do not reassign the
            // same text.
            if (m_textWidget != null && m_textWidget.text != m_shipName)
            {
                m_textWidget.text = m_shipName;
            }
        }
    }
}
