using System;
using System.Windows.Interop;
using System.Windows;
using Common.Windows;

namespace RawCapConv
{
    /// <summary>
    /// キャプチャファイルリストの通知イベントハンドラ
    /// </summary>
    public delegate void VAFListNotifyEventHandler(Object sender, VAFListNotifyEventArgs e);

    /// <summary>
    /// キャプチャファイルリストの通知イベント引数
    /// </summary>
    public class VAFListNotifyEventArgs : EventArgs
    {
    }
}
