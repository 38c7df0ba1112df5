/*
 * Three enums with fixed explicit values naming console cards, console menus and connection link
 * states.
 */
namespace FenroNor.Client;

/// <summary>Which card of the console is selected.</summary>
internal enum ConsoleCard
{
    Find = 0,
    Join = 1,
    Lobby = 2,
    RankedSolo = 3,
    UnrankedSolo = 4,
    Replays = 5,
}

/// <summary>Which full-width sub screen the cards opened.</summary>
internal enum ConsoleMenu
{
    Main = 0,
    Ranked = 1,
    Lobby = 2,
    Unranked = 3,
}

/// <summary>Connection state as reported to the UI.</summary>
internal enum LinkState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
}
