/*
 * Runs the WPF dispatcher queue from inside a method, either once until queued work is drained or
 * repeatedly until a caller's condition holds.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Common.Windows
{
    /// <summary>
    /// 消息泵
    /// </summary>
    public sealed class MessagePump
    {
        const string User32LIB = "user32.dll";

        [DllImport(User32LIB)]
        static extern bool WaitMessage();

        /// <summary>
        /// 处理消息队列中的所有消息
        /// </summary>
        public static void Process()
        {
            DispatcherFrame frame = new DispatcherFrame();
            // The exit callback is queued at Background priority, below input and rendering, so
            // the nested frame handles everything queued at higher priority before it ends.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background
                , new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        static object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        /// <summary>
        /// 循环处理消息队列中的所有消息，直到出现满足指定条件的消息
        /// </summary>
        public static void ProcessAndWaitFor(MessagePumpWaitFor proc, object state)
        {
            // The condition is tested before any waiting, so the method returns at once if it is
            // already met. After that, it is tested again only after WaitMessage sees a new
            // message and Process drains the queue.
            while(!proc(state))
            {
                WaitMessage();
                Process();
            }
        }
    }

    /// <summary>
    /// 判断消息循环的等待条件是否已满足
    /// </summary>
    /// <param name="obj">在消息循环执行期间，传递给 表达式的对像或状态</param>
    /// <returns>条件满足时为 true，此时结束消息循环；否则为 false</returns>
    public delegate bool MessagePumpWaitFor(object obj);
}
