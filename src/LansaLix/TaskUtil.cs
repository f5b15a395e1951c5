/*
 * Blocks the caller on Task.Result, so a faulted task throws AggregateException.
 */
using System.Threading.Tasks;

namespace LansaLix
{
    public static class TaskUtil
    {        
        public static T WaitForResult<T>( this Task<T> task )
        {
            var result = task.Result;
            return result;
        }
    }
}
