using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// Windows App Runtime 的原生方法。
    /// </summary>
    static class NativeMethods
    {
        /// <summary>
        /// 确保 Windows App Runtime 已加载。
        /// </summary>
        /// <returns>HRESULT 结果</returns>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "WindowsAppRuntime_EnsureIsLoaded")]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
