namespace Labyrinth {
    /// <summary>
    /// Base layers of the HUD; a HUD draws on its base plus a small offset. Commonwealth sits above
    /// the level, pictures and experience display (1000..1010) and below the screen fade (3000).
    /// </summary>
    public enum HUDSortBases {
        Commonwealth = 2000
    }
}
