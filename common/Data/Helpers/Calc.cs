namespace Common.Data.Helpers.Calc
{
    public static class Calc
    {
        /// <summary>Linear interpolation of y at x between (x1, y1) and (x2, y2).</summary>
        public static double Interpolate(double x, double x1, double y1, double x2, double y2)
        {
            return x2 == x1 ? y1 : y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }
    }
}
