/*
 * Status effect that sets its localized name token, object name and tooltip in Awake, and
 * otherwise leaves each update to the base StatusEffect.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
namespace TortaVel
{
    // Waterproof / Wet immunity
    public class SE_WetImmunity : StatusEffect
    {
        public void Awake()
        {
            this.m_name = "$tag_status_waterproof_bal";
            this.name = "Waterproof";
            this.m_tooltip = "$tag_status_waterproof_tooltip_bal";
        }
        
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
        }
    }
    
}
