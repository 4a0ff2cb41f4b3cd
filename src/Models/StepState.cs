/*
 * Records whether a step has started, finished or failed.
 */
namespace OBRIVIA.Updater.Models
{
    public enum StepState
    {
        Started = 0,
        Finished = 1,
        Failed = 2,
    }
}
