/*
 * Five patch apply phases with fixed integer values, Checking 0 through Complete 4.
 */
namespace QuaviRia.Core.Models;

public enum PatchApplyPhase
{
    Checking = 0,
    Downloading = 1,
    Rebuilding = 2,
    Installing = 3,
    Complete = 4
}
