/*
 * Declares the immutable row describing one connected server player.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Windows;
using FluentFTP;

namespace TorvaNor;

public sealed record ServerPlayer(string UserId, string Name, string SteamId, string Frags, string Ping);
