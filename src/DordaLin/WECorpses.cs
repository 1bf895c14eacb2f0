namespace DordaLin
{
    /// <summary>The dead on the field.</summary>
    public static class WECorpses
    {
        /// <summary>Bodies of dead soldiers still lying in the world.</summary>
        public static int Dead
        {
            get
            {
                int n = 0;
                foreach (WEBrain b in WEBrain.All)
                    if (b && b.Body && b.Body.Body && b.Body.Body.Dead) n++;
                return n;
            }
        }
    }
}
