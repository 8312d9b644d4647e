using System;
using System.Threading.Tasks;

namespace SolvoMex.AndroidCore
{
    internal class TimeOutService
    {
        /// <summary>
        /// Runs the action and waits for it at most that long: true when it finished in time. Its
        /// exception, if it ended in one, reaches the caller.
        /// </summary>
        public bool doAction(Action action, int timeoutMs)
        {
            var task = Task.Run(action);
            try
            {
                return task.Wait(timeoutMs);
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
        }
    }
}
