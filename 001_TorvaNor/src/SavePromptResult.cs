/*
 * Lists the three outcomes of a prompt about unsaved changes.
 */
namespace TorvaNor;

internal enum SavePromptResult
{
    Save,
    Discard,
    Cancel
}
