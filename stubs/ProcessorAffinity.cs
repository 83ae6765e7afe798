// Stand-in for Thread.SetProcessorAffinity, which only the Xbox 360's .NET Compact Framework has
// (it pins a thread to one of the console's six hardware threads). A PC lets the system choose.
namespace System.Threading
{
    public static class ThreadProcessorAffinityExtensions
    {
        public static void SetProcessorAffinity(this Thread thread, params int[] hardwareThreads)
        {
        }
    }
}
