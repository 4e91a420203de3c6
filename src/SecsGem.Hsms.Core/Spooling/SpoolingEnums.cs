/*
 * Two-valued enums flag whether spooling is active and whether its load is full.
 */
namespace SecsGem.Hsms.Core.Spooling;

public enum SpoolingState
{
    InActive,
    Active
}
public enum SpoolingLoadState
{
    NotFull,
    Full
}
