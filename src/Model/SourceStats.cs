namespace Daltarel.Core.Model;

/// <summary>Статистика исходника: размеры и перцентили.</summary>
public sealed record SourceStats(int W, int H, double P10, double P50, double P995);
