/*
 * Applies configured base stats to ship prefabs and instances. The first object seen under each
 * config name is captured as its authored baseline, and every later call resolves ModConfig values
 * against that same baseline until Reset clears it. Because of this, applying settings again does
 * not compound on values an earlier apply already changed. ShipStatSnapshot carries the stats read
 * from and written back to the Ship, WearNTear and Rigidbody components.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TortaVel
{
    internal static class ShipStatService
    {
        /// <summary>
        /// Keyed by config name with ordinal comparison, so names differing only in case are kept
        /// apart.
        /// </summary>
        private static readonly Dictionary<string, ShipStatSnapshot> AuthoredBaselines =
            new Dictionary<string, ShipStatSnapshot>(StringComparer.Ordinal);

        internal static void Reset()
        {
            AuthoredBaselines.Clear();
        }

        internal static bool CaptureAndApplyPrefab(GameObject prefab, string configName)
        {
            if (prefab == null || string.IsNullOrEmpty(configName)) return false;
            // The first capture for a name wins. A later call with the same name, even after
            // ApplyTo has changed the prefab, resolves from the stored values.
            if (!AuthoredBaselines.TryGetValue(configName, out ShipStatSnapshot baseline))
            {
                if (!ShipStatSnapshot.TryCapture(prefab, out baseline)) return false;
                AuthoredBaselines[configName] = baseline;
            }

            ModConfig.ResolveShipBaseStats(configName, baseline).ApplyTo(prefab);
            return true;
        }

        /// <summary>
        /// Same flow as CaptureAndApplyPrefab but returns the resolved snapshot; on failure
        /// configured stays default.
        /// </summary>
        internal static bool TryApplyConfiguredBase(GameObject shipRoot, string configName,
            out ShipStatSnapshot configured)
        {
            configured = default(ShipStatSnapshot);
            if (shipRoot == null || string.IsNullOrEmpty(configName)) return false;
            if (!AuthoredBaselines.TryGetValue(configName, out ShipStatSnapshot baseline))
            {
                if (!ShipStatSnapshot.TryCapture(shipRoot, out baseline)) return false;
                AuthoredBaselines[configName] = baseline;
            }

            configured = ModConfig.ResolveShipBaseStats(configName, baseline);
            configured.ApplyTo(shipRoot);
            return true;
        }

        /// <summary>
        /// Types without a case get null, which both apply methods reject through their
        /// IsNullOrEmpty check.
        /// </summary>
        internal static string GetConfigName(ShipExtension.ShipType type)
        {
            switch (type)
            {
                case ShipExtension.ShipType.Raft: return "Raft";
                case ShipExtension.ShipType.Karve: return "Karve";
                case ShipExtension.ShipType.Drakkar: return "Drakkar";
                case ShipExtension.ShipType.Knarr: return "Knarr";
                case ShipExtension.ShipType.Holk: return "Holk";
                case ShipExtension.ShipType.AshlandsDrakkar: return "AshlandsDrakkar";
                case ShipExtension.ShipType.Snekke: return "Snekke";
                default: return null;
            }
        }
    }

    internal struct ShipStatSnapshot
    {
        internal float Health, Mass, SailForceFactor, SailForceOffset, PaddleForce, RudderSpeed,
            TurnForceSailing, TurnForcePaddling, ForwardDamping, SidewaysDamping, AngularDamping,
            WaterImpactDamage, UpsideDownDamage;
        internal bool AshlandsReady, NoRoofWear;

        /// <summary>
        /// Needs Ship, WearNTear and Rigidbody on the root itself; if any is missing, the snapshot
        /// stays default and false is returned.
        /// </summary>
        internal static bool TryCapture(GameObject root, out ShipStatSnapshot snapshot)
        {
            snapshot = default(ShipStatSnapshot);
            if (root == null) return false;
            var ship = root.GetComponent<Ship>();
            var wear = root.GetComponent<WearNTear>();
            var rb = root.GetComponent<Rigidbody>();
            if (ship == null || wear == null || rb == null) return false;
            snapshot.Health = wear.m_health;
            snapshot.Mass = rb.mass;
            snapshot.SailForceFactor = ship.m_sailForceFactor;
            snapshot.SailForceOffset = ship.m_sailForceOffset;
            snapshot.PaddleForce = ship.m_backwardForce;
            // PaddleForce is read from m_backwardForce, and ApplyTo writes it back to the same
            // field.
            snapshot.RudderSpeed = ship.m_rudderSpeed;
            snapshot.TurnForceSailing = ship.m_stearVelForceFactor;
            snapshot.TurnForcePaddling = ship.m_stearForce;
            snapshot.ForwardDamping = ship.m_dampingForward;
            snapshot.SidewaysDamping = ship.m_dampingSideway;
            snapshot.AngularDamping = ship.m_angularDamping;
            snapshot.WaterImpactDamage = ship.m_waterImpactDamage;
            snapshot.UpsideDownDamage = ship.m_upsideDownDmg;
            snapshot.AshlandsReady = ship.m_ashlandsReady;
            snapshot.NoRoofWear = wear.m_noRoofWear;
            return true;
        }

        /// <summary>
        /// Each float is written only when its FastFloat check passes: IsFinitePositive for Health
        /// and Mass, IsFinite for SailForceOffset and IsFiniteNonNegative for the rest. A failed
        /// check leaves the current value, so a Mass of 0 keeps the existing rb.mass. The two flags
        /// are always copied.
        /// </summary>
        internal void ApplyTo(GameObject root)
        {
            if (root == null) return;
            var ship = root.GetComponent<Ship>();
            var wear = root.GetComponent<WearNTear>();
            var rb = root.GetComponent<Rigidbody>();
            if (ship == null || wear == null || rb == null) return;
            if (FastFloat.IsFinitePositive(Health)) wear.m_health = Health;
            if (FastFloat.IsFinitePositive(Mass)) rb.mass = Mass;
            if (FastFloat.IsFiniteNonNegative(SailForceFactor)) ship.m_sailForceFactor = SailForceFactor;
            if (FastFloat.IsFinite(SailForceOffset)) ship.m_sailForceOffset = SailForceOffset;
            if (FastFloat.IsFiniteNonNegative(PaddleForce)) ship.m_backwardForce = PaddleForce;
            if (FastFloat.IsFiniteNonNegative(RudderSpeed)) ship.m_rudderSpeed = RudderSpeed;
            if (FastFloat.IsFiniteNonNegative(TurnForceSailing)) ship.m_stearVelForceFactor = TurnForceSailing;
            if (FastFloat.IsFiniteNonNegative(TurnForcePaddling)) ship.m_stearForce = TurnForcePaddling;
            if (FastFloat.IsFiniteNonNegative(ForwardDamping)) ship.m_dampingForward = ForwardDamping;
            if (FastFloat.IsFiniteNonNegative(SidewaysDamping)) ship.m_dampingSideway = SidewaysDamping;
            if (FastFloat.IsFiniteNonNegative(AngularDamping)) ship.m_angularDamping = AngularDamping;
            if (FastFloat.IsFiniteNonNegative(WaterImpactDamage)) ship.m_waterImpactDamage = WaterImpactDamage;
            if (FastFloat.IsFiniteNonNegative(UpsideDownDamage)) ship.m_upsideDownDmg = UpsideDownDamage;
            ship.m_ashlandsReady = AshlandsReady;
            wear.m_noRoofWear = NoRoofWear;
        }
    }
}
