/*
 * Draws a cell grid as a UI Toolkit element. SetMetrics clamps columns and rows to at least 0 and
 * the cell size to at least 8. It then sizes the element absolutely to cols × cellPx by rows ×
 * cellPx and requests a repaint. OnGenerate strokes every column and row edge in lineColor, then a
 * closed border rectangle on top in borderColor. The element is skipped by pointer picking, so it
 * is never a pointer target itself.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class InventoryGridCanvas : VisualElement
{
    [SerializeField] private int cols, rows;
    [SerializeField, Min(8)] private int cellPx = 40;
    [SerializeField] private float lineWidth = 1f;
    [SerializeField] private Color lineColor = new Color(1, 1, 1, 0.08f);
    [SerializeField] private Color borderColor = new Color(1, 1, 1, 0.18f);
    private const float pixelSnap = 0.5f;

    public InventoryGridCanvas(int cols, int rows, int cellPx)
    {
        pickingMode = PickingMode.Ignore;
        generateVisualContent += OnGenerate;
        SetMetrics(cols, rows, cellPx);
    }

    public void SetMetrics(int cols, int rows, int cellPx)
    {
        this.cols   = Mathf.Max(0,  cols);
        this.rows   = Mathf.Max(0,  rows);
        this.cellPx = Mathf.Max(8,  cellPx);
        style.position = Position.Absolute;
        style.width  = this.cols * this.cellPx;
        style.height = this.rows * this.cellPx;
        MarkDirtyRepaint();
    }

    private void OnGenerate(MeshGenerationContext mgc)
    {
        var p = mgc.painter2D;
        p.lineWidth = lineWidth;

        float W = cols * cellPx;
        float H = rows * cellPx;

        // Grid lines
        p.strokeColor = lineColor;

        // The loops run to cols and rows inclusive, so both outer edges get a line. With 3 columns
        // and cellPx 40 there are 4 vertical lines, at X = 0.5, 40.5, 80.5 and 120.5.
        for (int x = 0; x <= cols; x++)
        {
            // The half-pixel offset centres a 1-pixel line on a pixel instead of straddling two.
            float X = x * cellPx + pixelSnap;
            p.BeginPath(); p.MoveTo(new Vector2(X, 0f)); p.LineTo(new Vector2(X, H)); p.Stroke();
        }
        for (int y = 0; y <= rows; y++)
        {
            float Y = y * cellPx + pixelSnap;
            p.BeginPath(); p.MoveTo(new Vector2(0f, Y)); p.LineTo(new Vector2(W,  Y)); p.Stroke();
        }

        // Border on top
        p.strokeColor = borderColor;
        p.BeginPath();
        p.MoveTo(new Vector2(pixelSnap,  pixelSnap));
        p.LineTo(new Vector2(W - pixelSnap, pixelSnap));
        p.LineTo(new Vector2(W - pixelSnap, H - pixelSnap));
        p.LineTo(new Vector2(pixelSnap,  H - pixelSnap));
        p.ClosePath();
        p.Stroke();
    }
}
