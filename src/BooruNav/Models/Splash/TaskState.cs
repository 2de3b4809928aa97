/*
 * Each task state is its own bit, 1 through 16, so states can be ORed.
 */
namespace BooruNav.Models.Splash
{
    enum TaskState
    {
        WaitingToRun = 1 << 0,
        Running = 1 << 1,
        Failed = 1 << 2,
        Completed = 1 << 3,
        Skipped = 1 << 4,
    }
}
