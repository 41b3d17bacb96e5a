using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PEAK_Tool_Belt
{
  // One row in the item picker: [✓ belt-member][☆ protected][Name N/max].
  internal sealed class BeltItemRow : MonoBehaviour
  {
    internal CatalogItem Item;
    internal bool OnBelt;
    /// <summary>
    /// Checkbox for belt membership; ProtectedToggle is the star beside it.
    /// </summary>
    internal Toggle BeltToggle;
    internal Toggle ProtectedToggle;
    internal TMP_InputField CountField;
    internal TextMeshProUGUI NameLabel;
  }
}
