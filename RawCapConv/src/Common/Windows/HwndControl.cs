/*
 * Hosts a child Win32 window inside WPF layout by wrapping an HwndSource that it creates itself.
 * The host requests the window through BuildWindowCore, passing the WPF parent handle. The source
 * is released through one shared cleanup path, on destruction or on disposal.
 */
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace Common.Windows
{
    /// <summary>
    /// HWnd制御クラス
    /// </summary>
    public class HwndControl : HwndHost
    {
        /// <summary>
        /// Owned by this control, and non-null only between BuildWindowCore and the first cleanup.
        /// </summary>
        private HwndSource m_Source;

        public HwndControl()
        {
        }

        /// <summary>
        /// クリーンアップ
        /// </summary>
        private void Cleanup()
        {
            if(m_Source != null)
            {
                m_Source.Dispose();
                // Clearing the field makes a later call from DestroyWindowCore or Dispose do
                // nothing.
                m_Source = null;
            }
        }
        
        /// <summary>
        /// ウィンドウを作成
        /// </summary>
        /// <param name="hwndParent"></param>
        /// <returns></returns>
        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            HwndSourceParameters sourceParams = new HwndSourceParameters("Common.Windows.HwndControlClass");
            sourceParams.ParentWindow = hwndParent.Handle;
            sourceParams.WindowStyle =(int)(0x40000000);
            
            m_Source = new HwndSource(sourceParams);
            
            return m_Source.CreateHandleRef();
        }

        /// <summary>
        /// 破壊
        /// </summary>
        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            Cleanup();
        }

        /// <summary>
        /// 破棄
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Cleanup();
            base.Dispose(disposing);
        }
    }
}
