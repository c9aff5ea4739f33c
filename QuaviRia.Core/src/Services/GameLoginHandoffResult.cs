/*
 * Three outcomes of a game login handoff, implicitly numbered 0 to 2.
 */
namespace QuaviRia.Core.Services;

public enum GameLoginHandoffResult
{
    NormalLogin,
    Submitted,
    AlreadyAttempted
}
