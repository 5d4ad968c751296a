/*
 * Holds three fixed equalization curves and picks one for a vocal effort level. Numeric levels are
 * first turned into a VocalEffortType and then resolved by the type-based overload. That overload
 * returns one of the shared static curves, or null when no curve applies.
 */
namespace Cores.Core.RemHit
{
   using global::Common.Interfaces.Core.Common;
   using global::Common.Interfaces.Enums;

   using Cores.Core.Common;

   public class LoudnessEfforts
   {
      #region Single Variables
      /// <summary>
      /// All three curves are static and shared by every caller. Each begins with a low shelf and
      /// ends with a high shelf, and the points between are built without a filter type.
      /// </summary>
      private static readonly IEqualization _Raised = new Equalization(new[]
      {
         new EqPoint(EqPoint.FilterType.LowShelf, 159, -7.2473, 0.50, true),
         new EqPoint(261, -4.7754, 0.70, true),
         new EqPoint(303, 4.4381, 1.80, true),
         new EqPoint(414, -2.3034, 2.10, true),
         new EqPoint(639, 2.0786, 0.85, true),
         new EqPoint(1097, -5.0001, 1.00, true),
         new EqPoint(1451, 7.2471, 0.80, true),
         new EqPoint(2550, -2.4158, 1.50, true),
         new EqPoint(4020, 1.7415, 1.00, true),
         new EqPoint(EqPoint.FilterType.HighShelf, 9733, -2.4158, 0.50, true)
      });
      private static readonly IEqualization _Loud = new Equalization(new[]
      {
         new EqPoint(EqPoint.FilterType.LowShelf, 177, -16.4608, 0.50, true),
         new EqPoint(250, -7.472, 0.70, true),
         new EqPoint(417, -3.427, 2.10, true),
         new EqPoint(704, 2.8651, 1.75, true),
         new EqPoint(1104, -5.2248, 1.20, true),
         new EqPoint(1302, 9.0449, 1.20, true),
         new EqPoint(2550, -2.5282, 1.50, true),
         new EqPoint(3557, 4.7752, 1.30, true),
         new EqPoint(EqPoint.FilterType.HighShelf, 6090, -7.8091, 0.50, true)
      });
      private static readonly IEqualization _Shout = new Equalization(new[]
      {
         new EqPoint(EqPoint.FilterType.LowShelf, 62, -25, 0.30, true),
         new EqPoint(159, -4.3258, 3.50, true),
         new EqPoint(248, -12.4158, 1.70, true),
         new EqPoint(388, -4.6629, 3.50, true),
         new EqPoint(503, -9.4944, 1.00, true),
         new EqPoint(1033, 3.3145, 1.40, true),
         new EqPoint(1629, 2.6404, 1.10, true),
         new EqPoint(4106, -0.5056, 1.80, true),
         new EqPoint(EqPoint.FilterType.HighShelf, 4424, -7.472, 0.70, true)
      });
      #endregion Single Variables

      /// <summary>
      /// The level only chooses the type; the level passed on is always 0.
      /// </summary>
      public static IEqualization? GetEqualization(int level) => GetEqualization(level.ToVocalEffortType(), 0);
      public static IEqualization? GetEqualization(double level) => GetEqualization(level.ToVocalEffortType(), 0);
      /// <summary>
      /// The level argument matters only for Custom, where it is sent back through the double
      /// overload to be turned into a type.
      /// </summary>
      public static IEqualization? GetEqualization(VocalEffortType type, double? level = 0)
      {
         switch (type)
         {
            // Normal, Raised and any unlisted type all yield null, meaning no curve.
            case VocalEffortType.Normal: break;
            case VocalEffortType.Custom: return level.HasValue ? GetEqualization(level.Value) : null;
            case VocalEffortType.Raised: return null;
            // Raised60 maps to _Raised and Raised70 maps to _Loud, so field names and type names
            // do not line up one to one.
            case VocalEffortType.Raised60: return _Raised;
            case VocalEffortType.Raised70: return _Loud;
            case VocalEffortType.Shout: return _Shout;
         }
         return null;
      }
   }
}
