namespace Tokens
{
    public static class Constants
    {
        /// <summary>
        /// Milliseconds GetAvailableTokens waits for another reload to finish.
        /// </summary>
        public const int ReloadTokensTimeout = 30000;
    }
}
