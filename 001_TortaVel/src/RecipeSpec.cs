/*
 * Parses "Prefab:Amount" recipe strings into ingredient lists and turns them into
 * Piece.Requirement lists through a caller-supplied resolver. Any parse error or unresolved prefab
 * makes the whole configured recipe fall back to the caller's built-in list, and a warning is
 * logged. There is no partial recipe.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TortaVel
{
    internal static class RecipeSpec
    {
        /// <summary>
        /// Returns false with a message for the first bad entry. Duplicate prefabs are summed in
        /// order of first appearance, so "Wood:5;Stone:2,Wood:3" gives Wood 8, then Stone 2.
        /// </summary>
        internal static bool TryParse(string value, out List<RecipeIngredient> ingredients, out string error)
        {
            ingredients = new List<RecipeIngredient>();
            error = null;
            if (string.IsNullOrWhiteSpace(value)) { error = "recipe is empty"; return false; }
            // Commas and semicolons both separate entries, and empty entries such as in "A:1,,B:2"
            // are dropped.
            string[] parts = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) { error = "recipe contains no ingredients"; return false; }

            Dictionary<string, int> indexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < parts.Length; index++)
            {
                string pair = parts[index].Trim();
                // Splitting at the last colon lets the prefab name itself contain colons. A
                // missing, leading or trailing colon (separator -1, 0, or the last index) is
                // rejected.
                int separator = pair.LastIndexOf(':');
                if (separator <= 0 || separator >= pair.Length - 1)
                {
                    error = "invalid ingredient '" + pair + "' (expected Prefab:Amount)";
                    return false;
                }
                string prefab = pair.Substring(0, separator).Trim();
                string amountText = pair.Substring(separator + 1).Trim();
                int amount;
                // Zero, negative and non-numeric amounts all fail, as does a prefab name that is
                // only whitespace.
                if (string.IsNullOrEmpty(prefab) || !int.TryParse(amountText, out amount) || amount <= 0)
                {
                    error = "invalid ingredient '" + pair + "' (amount must be a positive integer)";
                    return false;
                }
                int existing;
                if (indexes.TryGetValue(prefab, out existing))
                {
                    RecipeIngredient merged = ingredients[existing];
                    // Checked before adding, so a sum above int.MaxValue is reported as an error
                    // instead of wrapping to a negative amount.
                    if (merged.Amount > int.MaxValue - amount)
                    {
                        error = "ingredient amount overflow for '" + prefab + "'";
                        return false;
                    }
                    merged.Amount += amount;
                    ingredients[existing] = merged;
                }
                else
                {
                    indexes[prefab] = ingredients.Count;
                    ingredients.Add(new RecipeIngredient { Prefab = prefab, Amount = amount });
                }
            }
            return ingredients.Count > 0;
        }

        /// <summary>
        /// The resolver maps a prefab name and amount to a requirement and returns null when the
        /// prefab can't be found. The context string only labels the log messages.
        /// </summary>
        internal static List<Piece.Requirement> BuildRequirements(string value,
            Func<string, int, Piece.Requirement> resolver, string context, List<Piece.Requirement> fallback)
        {
            List<RecipeIngredient> specification;
            string error;
            if (!TryParse(value, out specification, out error))
            {
                Debug.LogWarning("[TortaVel] Invalid configured recipe for " + context + ": " + error + ". Keeping built-in recipe.");
                // The caller's fallback list itself is returned, not a copy.
                return fallback;
            }
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            for (int index = 0; index < specification.Count; index++)
            {
                RecipeIngredient item = specification[index];
                Piece.Requirement requirement = resolver(item.Prefab, item.Amount);
                // A single unknown prefab discards the requirements already built and returns the
                // fallback.
                if (requirement == null)
                {
                    Debug.LogWarning("[TortaVel] Configured recipe for " + context + " references missing prefab '" + item.Prefab + "'. Keeping built-in recipe.");
                    return fallback;
                }
                requirements.Add(requirement);
            }
            return requirements;
        }
    }
}
