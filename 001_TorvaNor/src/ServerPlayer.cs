/*
 * Declares the immutable row describing one connected server player.
 */
namespace TorvaNor;

public sealed record ServerPlayer(string UserId, string Name, string SteamId, string Frags, string Ping);
