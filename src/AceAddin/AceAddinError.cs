/*
 * Enumerates add-in error states, with None as the zero default.
 */
namespace AceAddin
{
  enum AceAddinError
  {
    None,
    NotInitialized,
    Disconnected,
    Connecting,
    MissingParameter,
    BadParameter
  }
} // namespace AceAddin
