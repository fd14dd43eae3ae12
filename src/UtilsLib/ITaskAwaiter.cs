/*
 * One blocking wait, Await, for work already started, so callers never handle the task behind it.
 */
namespace IXVEVO.UtilsLib
{
    public interface ITaskAwaiter
    {
        void Await();
    }
}
