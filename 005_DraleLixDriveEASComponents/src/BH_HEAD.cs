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
        public float fFactor;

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
