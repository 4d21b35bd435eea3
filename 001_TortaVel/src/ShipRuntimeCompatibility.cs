/*
 * Scales the ship's rudder speed and backward force for one run of CustomFixedUpdate, then puts
 * the original values back. The prefix does the scaling only when the ship has an active extension
 * that is the runtime physics authority and provides oar multipliers. It saves the original values
 * in a RuntimeState. The postfix restores them after a normal return, and the finalizer restores
 * them only when an exception escapes.
 */
using HarmonyLib;
using UnityEngine;

namespace TortaVel
{
    /// <summary>
    /// Temporarily scales the ship's rudder speed and backward force by the
    /// active extension's oar multipliers while CustomFixedUpdate runs, and
    /// restores the original values afterwards, also when it throws.
    /// </summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate), new System.Type[] { typeof(float) })]
    internal static class ShipRuntimeCompatibility
    {
        // These Harmony IDs are used only for ordering: the prefix runs before those patches, and
        // the postfix runs after them.
        private const string BrivovelExtraSkillsGuid = "brivovel.beldevio.BrivovelExtraSkills";
        private const string SmoothSailingGuid = "sailwright.valheim.smoothsailing";
        private const string TommysShipSpeedGuid = "shipwright.valheim.shipspeed";

        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyBefore(BrivovelExtraSkillsGuid, SmoothSailingGuid, TommysShipSpeedGuid)]
        private static void Prefix(Ship __instance, ref RuntimeState __state)
        {
            // Starts with a cleared state, so any early return leaves both Applied flags false and
            // Restore changes nothing.
            __state = default(RuntimeState);
            if (__instance == null ||
                !ShipExtensionManager.TryGetActive(__instance, out ShipExtensionManager extensions) ||
                !extensions.IsRuntimePhysicsAuthority() ||
                !extensions.TryGetOarRuntimeMultipliers(
                    out float rudderMultiplier,
                    out float paddleMultiplier))
            {
                return;
            }

            // A multiplier of about 1 skips the write, so nothing needs restoring.
            if (!Mathf.Approximately(rudderMultiplier, 1f))
            {
                float baseRudder = __instance.m_rudderSpeed;
                // The 0.01 floor keeps the result positive: a base of 2 with a multiplier of 0.5
                // gives 1, but 0.02 × 0.1 = 0.002 is raised to 0.01.
                if (FastFloat.IsFinitePositive(baseRudder) &&
                    FastFloat.IsFinitePositive(rudderMultiplier))
                {
                    // The original is recorded before the overwrite, so Restore brings back the
                    // exact prior value.
                    __state.RudderApplied = true;
                    __state.RudderSpeed = baseRudder;
                    __instance.m_rudderSpeed = Mathf.Max(0.01f,
                        baseRudder * rudderMultiplier);
                }
            }

            if (!Mathf.Approximately(paddleMultiplier, 1f))
            {
                float basePaddle = __instance.m_backwardForce;
                if (FastFloat.IsFinitePositive(basePaddle) &&
                    FastFloat.IsFinitePositive(paddleMultiplier))
                {
                    __state.PaddleApplied = true;
                    __state.PaddleForce = basePaddle;
                    __instance.m_backwardForce = Mathf.Max(0.01f,
                        basePaddle * paddleMultiplier);
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(BrivovelExtraSkillsGuid, SmoothSailingGuid, TommysShipSpeedGuid)]
        private static void Postfix(Ship __instance, RuntimeState __state)
        {
            Restore(__instance, __state);
        }

        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static System.Exception Finalizer(Ship __instance,
            RuntimeState __state, System.Exception __exception)
        {
            if (__exception != null)
            {
                Restore(__instance, __state);
            }
            // Returning the same exception lets it propagate unchanged after the fields are
            // restored.
            return __exception;
        }

        private static void Restore(Ship ship, RuntimeState state)
        {
            if (ship == null) { return; }
            // Only the fields that the prefix actually changed are written back.
            if (state.PaddleApplied) { ship.m_backwardForce = state.PaddleForce; }
            if (state.RudderApplied) { ship.m_rudderSpeed = state.RudderSpeed; }
        }

        private struct RuntimeState
        {
            internal bool RudderApplied;
            internal bool PaddleApplied;
            internal float RudderSpeed;
            internal float PaddleForce;
        }
    }
}
