/*
 * Records one patcher pass through three factories: Ok sets Success, Restart sets RestartRequired,
 * and Fail sets only Title and Message, leaving both flags false.
 */
namespace MisaTia
{
    /// <summary>
    /// What one pass of the patcher decided.
    /// </summary>
    internal sealed class PatchResult
    {
        public bool Success { get; private set; }
        public bool RestartRequired { get; private set; }
        public string Title { get; private set; }
        public string Message { get; private set; }

        public static PatchResult Ok() { return new PatchResult { Success = true }; }
        public static PatchResult Restart() { return new PatchResult { RestartRequired = true }; }
        public static PatchResult Fail(string title, string message) { return new PatchResult { Title = title, Message = message }; }
    }
}
