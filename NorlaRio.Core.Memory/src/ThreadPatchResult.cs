namespace NorlaRio.Core.Memory
{
    /// <summary>
    /// Counts the threads that were suspended and how many of them were relocated.
    /// </summary>
    internal readonly record struct ThreadPatchResult(int SuspendedThreadCount, int RelocatedThreadCount);
}
