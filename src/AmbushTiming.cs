/*
 * Fixed time markers for an ambush sequence, declared out of ascending order.
 */
namespace LorsaLio;

internal static class AmbushTiming
{
  internal const double Away = 2.654875283;
  internal const double Hide = 4.311496599;
  /// <summary>
  /// Exactly 2.5 after Hide, matching CurveEnd's 2.5 gap after Turn.
  /// </summary>
  internal const double Reappear = 6.811496599;
  internal const double Turn = 9.634331066;
  internal const double CurveEnd = 12.134331066;
  /// <summary>
  /// Falls 0.18 before CurveEnd, not after it.
  /// </summary>
  internal const double Fast = 11.954331066;
  internal const double Dive = 12.486598639;
  internal const double Impact = 12.836598639;
}
