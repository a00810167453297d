namespace MCSharp
{
    /// <summary>
    /// Contains global scope.
    /// </summary>
    public class Globals
    {
        /// <summary>
        /// All settings are static, so instances carry no state.
        /// </summary>
        public Globals()
        {
        }

        /// <summary>
        /// If <c>true</c>, said that we want debug information.
        /// </summary>
        public static bool IsDebug               = false;

        /// <summary>
        /// True, represents that we want to display final statistics about the translation process
        /// </summary>
        public static bool ShowStatistics        = false;

		/// <summary>
		/// True, presents that we want to have all the code compiled with the "Complete Update" optimization.
		/// </summary>
		public static bool CompleteBoot = false;
    }
}
