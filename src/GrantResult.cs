/*
 * Outcome codes for a grant; Failed is the default zero value.
 */
namespace PEAK_Tool_Belt
{
  /// <summary>Grant result codes.</summary>
  internal enum GrantResult
  {
    Failed,
    EquippedExisting,
    Recalled,
    Pocket,
    Hand,
  }
}
