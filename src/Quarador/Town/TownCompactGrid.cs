/*
 * Each LateUpdate sets the GridLayoutGroup's column count to what fits the width, and sets the
 * preferred height to exactly the rows needed.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Quarador.Town {
[RequireComponent(typeof(GridLayoutGroup), typeof(LayoutElement))]
/// <summary>Responsive fixed-height grid.</summary>
public sealed class TownCompactGrid : MonoBehaviour {
    float width = -1; int count = -1;
    void LateUpdate() { Refresh(); }
    public void Refresh() {
        var rectangle = (RectTransform)transform; int children = transform.childCount;
        // Work is redone only when the width moves by half a unit or more, or the child count
        // changes.
        if (Mathf.Abs(width - rectangle.rect.width) < .5f && count == children) return;
        width = rectangle.rect.width; count = children; var grid = GetComponent<GridLayoutGroup>();
        // Width 310, cell 100 and spacing 10 give floor(320/110)=2 columns, so 5 children need 3
        // rows.
        int columns = Mathf.Max(1, Mathf.FloorToInt((width + grid.spacing.x) / (grid.cellSize.x + grid.spacing.x)));
        grid.constraintCount = columns;
        GetComponent<LayoutElement>().preferredHeight = Mathf.Max(1, Mathf.CeilToInt((float)children / columns)) * (grid.cellSize.y + grid.spacing.y) - grid.spacing.y;
    }
}}
