namespace QuaviRia.App.Services;

/// <summary>
/// Pure activity rule for decorative video. The caller supplies state only.
/// </summary>
public static class AmbientVideoActivityPolicy
{
    /// <summary>
    /// Every condition must hold for play. When pauseWhenInactive is false, the active flag is
    /// ignored. Callers that omit backgroundLayerVisible get true for it.
    /// </summary>
    public static bool CanPlay(
        bool loaded,
        bool visible,
        bool minimized,
        bool staticBackground,
        bool gameHallSelected,
        bool updatePaused,
        bool pauseWhenInactive,
        bool active,
        bool backgroundLayerVisible = true) =>
        backgroundLayerVisible
        && loaded
        && visible
        && !minimized
        && !staticBackground
        && !gameHallSelected
        && !updatePaused
        && (!pauseWhenInactive || active);
}
