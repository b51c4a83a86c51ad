/*
 * Installs a global low-level keyboard hook in one of two modes, swallowing chosen key
 * combinations and passing everything else to the next hook. Both callbacks keep keyQueue, a
 * static list of keys currently held, up to date from key-down and key-up messages, and then test
 * combinations against it with containsKeys. Lock mode blocks the Windows key, Ctrl+Esc, Alt+Esc
 * and Alt+Tab, plus Alt+F4 when the remote desktop page is not loaded. Unlock mode blocks only
 * Win+Down and Win+Shift+Left. All state is static.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WindowsInput;
using Telvador.Log;

namespace Telvador {
    public class KeyboardHookManager {

        private delegate int LowLevelKeyboardProcDelegate(int nCode, int wParam, ref KeyboardHookStruct lParam);

        /// <summary>
        /// Fields are laid out sequentially to match the native hook structure; only VkCode is
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardHookStruct {
            public VirtualKeyCode VkCode;
            private int scanCode;
            public int flags;
            private int time;
            private int dwExtraInfo;
        }

        /// <summary>
        /// Each key is held at most once, in press order. The list is emptied when Ctrl+Alt+Delete
        /// is seen or when ClearKeyQueue is called.
        /// </summary>
        private static List<VirtualKeyCode> keyQueue = new List<VirtualKeyCode>();

        private const int WH_KEYBOARD_LL = 13;
        private static IntPtr hHook;
        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays referenced and is not
        /// garbage-collected while the hook is installed.
        /// </summary>
        private static LowLevelKeyboardProcDelegate hookProc;
        private static KeyboardHookStruct prevlParam;

        private static KeyboardHookManager instance;

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProcDelegate lpfn, IntPtr hMod, int dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hHook);
        [DllImport("user32.dll")]
        private static extern int CallNextHookEx(int hHook, int nCode, int wParam, ref KeyboardHookStruct lParam);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(IntPtr path);

        /// <summary>
        /// Lazily creates the single instance, without locking.
        /// </summary>
        public static KeyboardHookManager GetManager() {
            if (instance == null) {
                instance = new KeyboardHookManager();
            }
            return instance;
        }

        private KeyboardHookManager() {
            hHook = IntPtr.Zero;
        }

        /// <summary>
        /// The previous hook is removed first so only one callback is active. Thread id 0 makes the
        /// hook global. On failure, hHook stays zero and the Win32 error is logged.
        /// </summary>
        public void HookLockMode() {
            this.Unhook();

            prevlParam.VkCode = (VirtualKeyCode)0;
            hookProc = new LowLevelKeyboardProcDelegate(onLockMode);
            IntPtr hMod = GetModuleHandle(IntPtr.Zero);
            hHook = SetWindowsHookEx(WH_KEYBOARD_LL, hookProc, hMod, 0);
            if (hHook == IntPtr.Zero) {
                LogWriter.WriteLog(Log.Level.ERROR, "设置键盘钩子失败：" + Marshal.GetLastWin32Error());
            }
        }

        public void HookUnlockMode() {
            this.Unhook();
           
            prevlParam.VkCode = (VirtualKeyCode)0;
            hookProc = new LowLevelKeyboardProcDelegate(onUnlockMode);
            IntPtr hMod = GetModuleHandle(IntPtr.Zero);
            hHook = SetWindowsHookEx(WH_KEYBOARD_LL, hookProc, hMod, 0);
            if (hHook == IntPtr.Zero) {
                LogWriter.WriteLog(Log.Level.ERROR, "设置键盘钩子失败：" + Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Removes whichever hook hHook currently holds.
        /// </summary>
        public void Unhook() {
            UnhookWindowsHookEx(hHook);
        }

        /// <summary>
        /// Resets held-key tracking so stale keys stop matching combinations.
        /// </summary>
        public void ClearKeyQueue() {
            keyQueue.Clear();
        }

        /// <summary>
        /// The first switch updates keyQueue and the second decides. Returning 1 swallows the event
        /// without calling the next hook, and nCode &lt; 0 passes straight through. Because the
        /// queue is updated before the check, holding Alt and then pressing Tab adds Tab,
        /// containsKeys(LMENU, TAB) is true, and the Tab press is swallowed.
        /// </summary>
        private static int onLockMode(int nCode, int wParam, ref KeyboardHookStruct lParam) {
            if (nCode >= 0) {
                switch (wParam) {
                    case 0x100:  // WM_KEYDOWN
                    case 0x104:  // WM_SYSKEYDOWN
                        if (!containsKey(lParam.VkCode)) {
                            keyQueue.Add(lParam.VkCode);
                        }
                        if (containsKeys(VirtualKeyCode.LCONTROL, VirtualKeyCode.LMENU, VirtualKeyCode.DELETE)) {
                            keyQueue.Clear();
                        }
                        break;
                    case 0x101:  // WM_KEYUP
                    case 0x105:  // WM_SYSKEYUP
                        keyQueue.Remove(lParam.VkCode);
                        break;
                }
                switch (wParam) {
                    case 0x100:  // WM_KEYDOWN
                    case 0x101:  // WM_KEYUP
                    case 0x104:  // WM_SYSKEYDOWN
                    case 0x105:  // WM_SYSKEYUP
                        // Windows按键
                        if (containsKeys(VirtualKeyCode.LWIN)) {
                            return 1;
                        }
                        // 窗口注销
                        if (containsKeys(VirtualKeyCode.LCONTROL, VirtualKeyCode.ESCAPE)
                            || containsKeys(VirtualKeyCode.LMENU, VirtualKeyCode.ESCAPE)
                            || containsKeys(VirtualKeyCode.LMENU, VirtualKeyCode.TAB)) 
                        {
                            return 1;
                        }
                        // 正在锁定远程
                        if (MainNavigationWindow.RemoteDesktopPage == null || !MainNavigationWindow.RemoteDesktopPage.IsLoaded) {
                            if (containsKeys(VirtualKeyCode.LMENU, VirtualKeyCode.F4)) {
                                return 1;
                            }
                        }
                        break;
                    default:
                        return CallNextHookEx(0, nCode, wParam, ref lParam);
                }
                prevlParam.VkCode = lParam.VkCode;
            }
            
            return CallNextHookEx(0, nCode, wParam, ref lParam);
        }

        /// <summary>
        /// Uses the same queue bookkeeping as lock mode but swallows only Win+Down and
        /// Win+Shift+Left, in either shift or Windows key variant.
        /// </summary>
        private static int onUnlockMode(int nCode, int wParam, ref KeyboardHookStruct lParam) {
            if (nCode >= 0) {
                switch (wParam) {
                    case 0x100:  // WM_KEYDOWN
                    case 0x104:  // WM_SYSKEYDOWN
                        if (!containsKey(lParam.VkCode)) {
                            keyQueue.Add(lParam.VkCode);
                        }
                        if (containsKeys(VirtualKeyCode.LCONTROL, VirtualKeyCode.LMENU, VirtualKeyCode.DELETE)) {
                            keyQueue.Clear();
                        }
                        break;
                    case 0x101:  // WM_KEYUP
                    case 0x105:  // WM_SYSKEYUP
                        keyQueue.Remove(lParam.VkCode);
                        break;
                }
                switch (wParam) {
                    case 0x100:  // WM_KEYDOWN
                    case 0x101:  // WM_KEYUP
                    case 0x104:  // WM_SYSKEYDOWN
                    case 0x105:  // WM_SYSKEYUP
                        if (containsKeys(VirtualKeyCode.LWIN, VirtualKeyCode.DOWN) 
                            || containsKeys(VirtualKeyCode.LWIN, VirtualKeyCode.LSHIFT, VirtualKeyCode.LEFT)) 
                        {
                            return 1;
                        }
                        break;
                    default:
                        return CallNextHookEx(0, nCode, wParam, ref lParam);
                }
                prevlParam.VkCode = lParam.VkCode;
            }

            return CallNextHookEx(0, nCode, wParam, ref lParam);
        }

        /// <summary>
        /// All listed keys must be held, and an empty list returns true. A modifier also matches
        /// its right-hand variant at key + 1 in the Windows virtual-key codes; for example,
        /// LCONTROL 0xA2 also accepts RCONTROL 0xA3, and LWIN 0x5B also accepts RWIN 0x5C.
        /// </summary>
        private static bool containsKeys(params VirtualKeyCode[] keys) {
            List<VirtualKeyCode> controlKeys = new List<VirtualKeyCode>() { VirtualKeyCode.LSHIFT, VirtualKeyCode.LCONTROL, VirtualKeyCode.LMENU, VirtualKeyCode.LWIN };
            foreach (VirtualKeyCode key in keys) {
                if (controlKeys.Contains(key)) {
                    if (!containsKey(key) && !containsKey((VirtualKeyCode)(key + 1))) {
                        return false;
                    }
                }
                else {
                    if (!containsKey(key)) {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool containsKey(VirtualKeyCode key) {
            return keyQueue.Contains(key);
        }

    }

}
