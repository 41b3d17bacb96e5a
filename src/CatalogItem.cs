/*
 * One catalog entry pairing an id and two names with a prefab Item.
 */
namespace PEAK_Tool_Belt;

internal sealed class CatalogItem
{
    public ushort Id;
    public string DisplayName;
    public string PrefabName;
    public Item Prefab;
}
