namespace DraleLix.Drive.EASComponents
{
    /// <summary>
    /// Header of a recorded signal: variable type, bytes per sample, number of samples, time
    /// multiplier and scale factor.
    /// </summary>
    public struct BH_HEAD
    {
        public int varType;
        public int itemSize;
        public int dataLength;
        public int timeMultiplier;
        // double, so that a 32-bit sample times the factor keeps all its digits (float keeps 24 bits).
        public double fFactor;

        /// <summary>
        /// Sample width in bytes; the same value as itemSize.
        /// </summary>
        public int represent
        {
            get { return itemSize; }
            set { itemSize = value; }
        }
    }
}
