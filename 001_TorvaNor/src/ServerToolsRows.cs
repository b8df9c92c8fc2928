/*
 * Defines the immutable rows shown for the plugin list and for the local-versus-remote file
 * comparison, each carrying display text alongside its paths or flags.
 */
namespace TorvaNor;

public sealed record PluginRow(string Name, bool Enabled, string State);
public sealed record CompareRow(string Name, string LocalPath, string RemotePath, string LocalInfo, string RemoteInfo, string State);
