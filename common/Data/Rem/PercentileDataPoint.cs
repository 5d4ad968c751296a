namespace Common.Data.Rem.Percentile
{
    /// <summary>The percentiles and long-term average spectrum (LTAS) of the input and output levels at one frequency.</summary>
    public class PercentileDataPoint
    {
        public int Frequency { get; set; }
        public int[] Percentages { get; set; }
        public double OutputLtas { get; set; }
        public double InputLtas { get; set; }
        public double[] OutputPercentiles { get; set; }
        public double[] InputPercentiles { get; set; }
    }
}
