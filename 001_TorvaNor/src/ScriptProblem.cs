/*
 * Record for one script problem: severity, line number and message.
 */
namespace TorvaNor;

public sealed record ScriptProblem(string Severity, int Line, string Message);
