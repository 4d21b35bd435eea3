/*
 * Assigns usage-tag flags to the Piece components of ship-related prefabs. The shipyard and scribe
 * table are tagged as crafting stations, the holk, knarr and snekke as transport, and entries of a
 * build-piece list get tags chosen by exact prefab name. Every assignment goes through Set, which
 * replaces the low 20 flag bits and keeps the upper 12.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TortaVel
{
    internal static class PieceUsageTags
    {
        /// <summary>
        /// Equals 0xFFFFF, the low 20 bits. Set only ever writes inside this range, and every tag
        /// constant below, including Stairs at bit 17, falls within it.
        /// </summary>
        private const int VanillaUsageMask = 1048575;
        private const int Crafting = 2;
        private const int Building = 4;
        private const int Floor = 8;
        private const int Wall = 16;
        private const int Roof = 32;
        private const int Architecture = 64;
        private const int Furniture = 128;
        private const int Lighting = 256;
        private const int Decor = 512;
        private const int Storage = 1024;
        private const int Transport = 2048;
        private const int Stairs = 131072;

        internal static void ApplyShipyardDefaults(
            GameObject? shipyard,
            GameObject? scribeTable,
            GameObject? holk,
            GameObject? knarr,
            GameObject? snekke,
            IList<GameObject>? buildPieces)
        {
            // Each call replaces the prefab's existing low-bit tags rather than adding to them. A
            // null prefab, or one without a Piece, is skipped.
            Set(shipyard, Crafting);
            Set(scribeTable, Crafting);

            Set(holk, Transport);
            Set(knarr, Transport);
            Set(snekke, Transport);

            // With a null list, only the five named prefabs are tagged.
            if (buildPieces == null)
                return;

            for (int i = 0; i < buildPieces.Count; ++i)
            {
                GameObject? piece = buildPieces[i];
                // Null entries are skipped so that one missing prefab does not stop the rest of
                // the list.
                if (piece == null)
                    continue;

                // Matching is exact and case-sensitive, and a name that is not listed keeps its
                // current tags.
                switch (piece.name)
                {
                    case "tar_wood_wall_log4":
                    case "tar_wood_wall_log2":
                    case "fishnet_wall":
                    case "piece_ropewall":
                    case "piece_ropewall_big":
                        Set(piece, Building | Wall);
                        break;
                    case "tar_wood_pole_log4":
                    case "tar_wood_pole_log2":
                    case "tar_wood_log_26":
                    case "tar_wood_log_45":
                    case "tar_wood_pole_log1":
                    case "bridge_rope_support":
                    case "bridge_rope_support_side":
                        Set(piece, Building | Architecture);
                        break;
                    case "tar_wood_floor":
                    case "bridge_rope":
                        Set(piece, Building | Floor);
                        break;
                    case "tar_ladder":
                    case "tar_wood_ramp":
                        Set(piece, Stairs | Building);
                        break;
                    case "cloth_roof":
                    case "cloth_roof_corner":
                    case "cloth_roof_corner2":
                    case "cloth_roof_triangle_sloope":
                        Set(piece, Building | Roof);
                        break;
                    case "piece_chest_tarred":
                    case "piece_chest_cargo":
                        Set(piece, Furniture | Storage);
                        break;
                    case "piece_iron_wall_torch":
                    case "piece_wisplampceiling":
                        Set(piece, Lighting);
                        break;
                    case "decor_dragon":
                    case "piece_banner_sail1":
                    case "piece_banner_sail2":
                        Set(piece, Decor);
                        break;
                    case "FishnetTrap":
                        Set(piece, Crafting);
                        break;
                }
            }
        }

        private static void Set(GameObject? prefab, int desiredVanillaMask)
        {
            if (prefab == null)
                return;

            // Prefabs without a Piece component have no usage field to write, so they are left
            // unchanged.
            Piece? piece = prefab.GetComponent<Piece>();
            if (piece == null)
                return;

            int current = (int)piece.m_usage;
            // Keeps bits 20 to 31. For example, current 0x00100002 (bit 20 plus Crafting) with
            // desired Building | Wall (20) gives 0x00100000 | 0x14 = 0x00100014, so Crafting is
            // cleared and bit 20 survives.
            int preservedHighBits = current & unchecked((int)0xFFF00000);
            piece.m_usage = (Piece.UsageTagFlags)(preservedHighBits | (desiredVanillaMask & VanillaUsageMask));
        }
    }
}
