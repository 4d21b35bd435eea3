namespace TortaVel
{
    /// <summary>
    /// One "Prefab:Amount" entry of a configured recipe. A struct, so RecipeSpec writes a changed
    /// copy back into its list.
    /// </summary>
    internal struct RecipeIngredient
    {
        internal string Prefab { get; set; }
        internal int Amount { get; set; }
    }
}
