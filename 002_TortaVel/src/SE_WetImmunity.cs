/*
 * While active, each update runs the base update, then removes any status effect keyed by the
 * "Wet" hash from the owning character; Awake sets the display name and tooltip.
 */
using HarmonyLib;
using UnityEngine;

namespace TortaVel;

public sealed class SE_WetImmunity : StatusEffect
{
    private static readonly int WetHash = BrivovelHashCompat.StableHash("Wet");

    public void Awake()
    {
        m_name = "Waterproof";
        name = "Waterproof";
        m_tooltip = "Immune to wet effect";
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null)
        {
            return;
        }

        SEMan? seMan = m_character.GetSEMan();
        if (seMan != null && seMan.HaveStatusEffect(WetHash))
        {
            seMan.RemoveStatusEffect(WetHash, false);
        }
    }
}
