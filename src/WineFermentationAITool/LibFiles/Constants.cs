namespace WineFermentationAITool.LibFiles
{
    public static class Constants
    {
        public const int cInLayer = 4; //Set this if there is change in input layer
        public const int cOutLayer = 2; //Set this if there is change in output layer
        /// <summary>
        /// Equals 2,000,000.
        /// </summary>
        public const int cMaxIterations = (int)2e6; //Epoch maximum value
        public const int cError = -1;
        /// <summary>
        /// Upper bound used when scaling all data values into and out of the activation range.
        /// </summary>
        public const double cMaxDataValue = 226;
        public const double cMinDataValue = 0;
        public const int cNumOfDataSets = 4;

        public const string XAVIER = "xavier";
        public const string GA = "ga";
        public const string PSO = "pso";
        public const string LOAD = "LOAD";
        public const string SAVE = "SAVE";

        /// <summary>
        /// Batch size for the parallel particle evaluations.
        /// </summary>
        public const int MAX_NUM_OF_THREADS = 8;
    }
}
