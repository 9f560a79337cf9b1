/*
 * Lays out a grid of image items on A4-sized pages in PDF points and draws it through PdfWriter.
 * Layout derives the cell size, row pitch and whole rows per page from the column count, and
 * PerPage and PageCount build on it. Pdf walks the items one page-sized slice at a time, drawing
 * each thumbnail, its mark decorations, an export dot and labels. For each page it calls
 * BeginPage, the drawing calls and EndPage, then calls Finish once for the file bytes.
 */
namespace Daltarel.Core.Model;

/// Контактный лист: сетка кадров по колонкам, отклонённые приглушены и перечёркнуты красным, отмеченные обведены золотом.
public static class ContactSheet
{
    public const int DefaultCols = 6;
    public const double PageW = 595, PageH = 842, Pad = 30, HeaderH = 34, Gap = 7, LabelH = 9;
    const uint Bg = Theme.Bg, Cell = Theme.GridCell, AccentSoft = 0xB4813C, Dim = 0x6E665C, Gold = 0xE8A33D,
               Red = 0xCF4A3D, Ok = Theme.Ok, RejectLabel = 0x6E5933;

    /// Размер ячейки, шаг ряда и число рядов на странице.
    public static (double Cell, double Pitch, int Rows) Layout(int cols)
    {
        // A column count below 1 is treated as one column so the division stays finite; six
        // columns give a cell of (595 − 60 − 35) / 6 ≈ 83.333 and a pitch of ≈ 99.333.
        double c = Math.Max(cols, 1);
        double cell = (PageW - Pad * 2 - (c - 1) * Gap) / c;
        double pitch = cell + LabelH + Gap;
        double bottom = PageH - Pad * 2 - HeaderH - 2 * Gap;               // высота под сетку: только целые ряды
        // With six columns the grid height is 842 − 60 − 34 − 14 = 734, and 734 / 99.333 ≈ 7.39
        // truncates to 7 rows; one row is kept even if it does not fit.
        return (cell, pitch, Math.Max(1, (int)(bottom / pitch)));
    }

    public static int PerPage(int cols) => Math.Max(cols, 1) * Layout(cols).Rows;

    public static int PageCount(int n, int cols = DefaultCols)
    {
        int per = PerPage(cols);
        // Ceiling division with a floor of one page: at 42 items per page, 100 items need 3 pages
        // and 0 items still count as 1.
        return Math.Max(1, (n + per - 1) / per);
    }

    /// Один кадр листа.
    public sealed record Item(string Label, Mark Mark, string Stem, bool Exported, byte[] Jpeg, int W, int H);

    /// progress получает номер готовой страницы и их число; cancelled проверяется перед каждой страницей.
    public static byte[]? Pdf(IReadOnlyList<Item> items, string headLeft, string headRight, int cols, TrueTypeMono font, string producer,
        Func<int, int, string> pageLabel, Action<int, int>? progress = null, Func<bool>? cancelled = null)
    {
        if (items.Count == 0) return null;
        var pdf = new PdfWriter(PageW, PageH, font);
        int pages = PageCount(items.Count, cols);
        (double cell, double pitch, _) = Layout(cols);
        int per = PerPage(cols);
        double gridTop = Pad + HeaderH;
        for (int p = 0; p < pages; p++)
        {
            // Cancellation is checked before each page begins, and a cancelled run returns null,
            // discarding the pages already drawn.
            if (cancelled is not null && cancelled()) return null;
            pdf.BeginPage();
            pdf.Fill(Bg, 0, 0, PageW, PageH);
            pdf.Text(headLeft, Pad, Pad, AccentSoft, 8, 1.2);
            pdf.Text(headRight, PageW - Pad, Pad, Dim, 8, 1.2, right: true);
            for (int i = p * per; i < Math.Min((p + 1) * per, items.Count); i++)
            {
                var j = items[i];
                // k is the position within the current page; with 42 per page and 6 columns, item
                // 45 lands on page two at k 3, column 3, row 0.
                int k = i - p * per;
                int ci = k % cols, ri = k / cols;
                double x = Pad + ci * (cell + Gap), y = gridTop + ri * pitch;
                pdf.Fill(Cell, x, y, cell, cell);
                if (j.Jpeg is not null && j.W > 0 && j.H > 0)
                {
                    // Scaling by the smaller ratio fits the whole image in the square cell: a
                    // 600×400 image in an 83.333 cell scales by 0.1389 to 83.333×55.556 and is
                    // centred 13.889 below the cell top.
                    double s = Math.Min(cell / j.W, cell / j.H);
                    double dw = j.W * s, dh = j.H * s;
                    // PdfWriter applies its fixed 0.42 opacity state for any alpha below 0.999, so
                    // this value only chooses between dimmed and opaque.
                    pdf.Jpeg(j.Jpeg, j.W, j.H, x + (cell - dw) / 2, y + (cell - dh) / 2, dw, dh, alpha: j.Mark == Mark.Rejected ? 0.42 : 1);
                }
                // Insetting by half the 1.4 line width keeps the whole gold border inside the
                // cell.
                if (j.Mark == Mark.Selected) pdf.StrokeRect(Gold, 1.4, x + 0.7, y + 0.7, cell - 1.4, cell - 1.4);
                else if (j.Mark == Mark.Rejected)
                {
                    pdf.Stroke(Red, 1.2, (x, y), (x + cell, y + cell));
                    pdf.Stroke(Red, 1.2, (x + cell, y), (x, y + cell));
                }
                if (j.Exported) pdf.Circle(Ok, x + cell - 5, y + cell - 5, 2);
                double ly = y + cell + 1.5;
                var ink = j.Mark == Mark.Rejected ? RejectLabel : AccentSoft;
                pdf.Text(j.Label, x, ly, ink, 6.5, 0.6);
                double liner = ly + 3.2;
                if (j.Mark == Mark.Selected)
                {
                    // кружок радиусом 2 после подписи.
                    double mx = x + font.Width(j.Label, 6.5, 0.6) + 4, my = liner;
                    // Thirteen points at 30° steps close the ring, because the last angle, 2π,
                    // returns to the first point.
                    pdf.Stroke(ink, 0.7, Enumerable.Range(0, 13).Select(a => (mx + 2 * Math.Cos(a * Math.PI / 6), my + 2 * Math.Sin(a * Math.PI / 6))).ToArray());
                }
                else if (j.Mark == Mark.Rejected)
                {
                    double mx = x + font.Width(j.Label, 6.5, 0.6) + 4, my = liner;
                    pdf.Stroke(ink, 0.7, (mx - 2, my - 2), (mx + 2, my + 2));
                    pdf.Stroke(ink, 0.7, (mx + 2, my - 2), (mx - 2, my + 2));
                }
                pdf.Text(j.Stem, x + cell, ly, Dim, 6, 0.3, right: true);
            }
            pdf.Text(pageLabel(p + 1, pages), PageW / 2, PageH - Pad - 8, Dim, 7.5, 1, center: true);
            pdf.EndPage();
            // Progress is reported after EndPage, so the final call passes pages, pages.
            progress?.Invoke(p + 1, pages);
        }
        return pdf.Finish(producer);
    }
}
