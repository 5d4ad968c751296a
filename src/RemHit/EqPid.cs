/*
 * A PID controller with fixed gains turns each error sample into a correction. Between calls it
 * keeps the last error and a decaying error sum, and Reset clears both.
 */
namespace Cores.Core.RemHit
{
    class EqPID
    {
        private readonly double m_kP;
        private readonly double m_kI;
        private readonly double m_kD;

        private double m_error;
        private double m_totalError;
        private readonly double m_kDecay;

        /// <summary>
        /// Constructor to construct new PID regulation
        /// </summary>
        public EqPID()
        {
            m_kP = 0.25;
            m_kI = 0.05;
            m_kD = 0.25;
            m_kDecay = 0.75;

            Reset();
        }

        public void Reset()
        {
            m_totalError = 0.0;
            m_error = 0.0;
        }

        public double Calculate(double error)
        {
            // Example: error 1 twice after Reset gives 0.25+0.05+0.25 = 0.55, then the sum becomes
            // 1.75 and the result 0.25+0.0875+0 = 0.3375.
            m_totalError *= m_kDecay;
            m_totalError += error;
            double regFactor = m_kP * error + m_kI * m_totalError + m_kD * (error - m_error);
            m_error = error;
            return regFactor;
        }
    }
}
