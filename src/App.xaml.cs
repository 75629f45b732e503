/*
 * Runs WPF startup in a fixed order: it takes a per-user single-instance lock, initializes
 * services on a best-effort basis, installs a default window icon and a UI-thread crash handler,
 * and then shows the activation gate before the main window. If the gate is not passed, or it
 * throws, the app shuts down without ever creating the main window. The mutex taken at startup is
 * kept in a field until OnExit. OnExit arms a two-second forced-exit timer before it tears down
 * the overlay, the engine and the lock. Describe and WriteCrashLog serve both the crash handler
 * and the gate failure path.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace KeyMouseMapper
{
    public partial class App : Application
    {
        // Windows 命名互斥体，用于"双击同一 EXE 不允许多开"的单实例锁
        private System.Threading.Mutex? _instanceMutex;

        /// <summary>
        /// Used only to bring an already running instance forward; the 9 passed to ShowWindow below
        /// restores a minimized window before focusing it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Returns true when this process should continue: either it created the per-user mutex, or
        /// building the mutex threw. Returns false when the name already exists, after trying to
        /// surface the other instance.
        /// </summary>
        private bool TryAcquireSingleInstance()
        {
            try
            {
                // 绑定当前 Windows 用户名，避免不同用户之间互相干扰
                var name = "Local\\可玩映射_单实例_" + Environment.UserName;
                // Only a process that creates the mutex owns it. A duplicate process does not own
                // it, so its later ReleaseMutex in OnExit throws and is swallowed.
                _instanceMutex = new System.Threading.Mutex(initiallyOwned: true, name, out var createdNew);
                if (createdNew) return true;
                // 已有实例：把老实例的主窗口带到前台，然后直接退出当前进程
                try
                {
                    var current = System.Diagnostics.Process.GetCurrentProcess();
                    // Peers are matched by process name only. Processes without a main window
                    // handle are skipped, and the loop stops after the first window it restores.
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
                    {
                        if (p.Id == current.Id) continue;
                        try
                        {
                            var h = p.MainWindowHandle;
                            if (h != IntPtr.Zero)
                            {
                                ShowWindow(h, 9); // SW_RESTORE
                                SetForegroundWindow(h);
                                break;
                            }
                        }
                        catch { /* 忽略单个进程失败 */ }
                        finally
                        {
                            // 关键：GetProcessesByName 返回的 Process 持有进程句柄，
                            // 没 Dispose 会在老实例长期运行期间累积句柄泄漏。
                            try { p.Dispose(); } catch { }
                        }
                    }
                }
                catch { /* 聚焦失败就静默退出 */ }
                return false;
            }
            catch
            {
                // 互斥体名构造失败等异常都不阻塞启动
                return true;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The return skips every later setup step, so a duplicate process creates no handlers
            // or windows.
            if (!TryAcquireSingleInstance())
            {
                Shutdown();
                return;
            }
            try { Services.EngineBlob.CleanStale(); } catch { }
            try { Services.PointerAutoConnectService.Initialize(); } catch { }

            // 窗口图标：所有窗口加载时若未设置图标，统一使用可玩 logo
            try
            {
                // One frozen bitmap is shared by all windows. The class handler runs on Loaded for
                // every Window and fills in the icon only where none was set, so icons set
                // elsewhere win.
                var icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Brand/kewan_logo.png"));
                icon.Freeze();
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((s, _) => { if (s is Window w && w.Icon == null) w.Icon = icon; }));
            }
            catch { }

            // Setting Handled keeps the app running after the message is shown. Only exceptions
            // raised on the UI dispatcher reach this handler.
            DispatcherUnhandledException += (s, ex) =>
            {
                // 把当次异常写到 %AppData%\可玩映射\crash.log，并把异常类型/调用栈一并展示，
                // 这样用户能把文本交给客服。
                var detail = Describe(ex.Exception);
                try { WriteCrashLog(detail); } catch { }
                Views.UiBox.Show("发生未处理异常：\n\n" + detail, "可玩映射", MessageBoxButton.OK, MessageBoxImage.Error);
                ex.Handled = true;
            };

            StartWithActivationGate();
        }

        /// <summary>
        /// 先过门禁再显示主窗口：门禁窗口未通过或被关闭 → 停止启动。
        /// 门禁出错时一律按"未验证"处理并退出（fail-closed）。
        /// </summary>
        private void StartWithActivationGate()
        {
            // Engine init sits inside the try, so an exception there also takes the fail-closed
            // exit. The gate is MainWindow only until it returns true.
            try
            {
                // 初始化引擎接口层（DLL 缺失时按钮会提示不可用）
                Services.EngineService.Instance.Init();

                // 门禁前先静默做一次重打包校验
                try { Services.RepackGuard.EnsureEvaluated(); } catch { }

                var gate = new Views.ActivationWindow(false);
                MainWindow = gate;
                if (gate.ShowDialog() != true) { Shutdown(); return; }
            }
            catch (Exception gateEx)
            {
                try { WriteCrashLog("门禁流程异常（fail-closed 退出）：\n" + Describe(gateEx)); } catch { }
                Views.UiBox.Show("账号验证流程出现异常，程序即将退出。\n\n请重新启动再试；若反复出现，请把 %AppData%\\可玩映射\\crash.log 发给客服。", "可玩映射", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            var main = new MainWindow();
            MainWindow = main;
            main.Closed += (s, a) => Shutdown();
            main.Show();
        }

        /// <summary>
        /// 把异常的类型链 + 调用栈压成一段文本（仅用于本机 crash.log 与门禁错误提示）。
        /// 限制遍历深度与每层行数，避免极端 AggregateException 拖死界面。
        /// </summary>
        internal static string Describe(Exception ex)
        {
            // Only InnerException is followed, up to 8 levels. Each level adds a [TypeName]
            // message line and up to 40 stack lines indented four spaces.
            var sb = new System.Text.StringBuilder();
            int depth = 0;
            for (var cur = ex; cur != null && depth < 8; cur = cur.InnerException, depth++)
            {
                if (depth == 0) sb.Append("");
                else sb.Append("── 由内层引起 (Inner) ──\n");
                sb.Append('[').Append(cur.GetType().Name).Append("] ").AppendLine(cur.Message);
                try
                {
                    var stack = cur.StackTrace;
                    if (stack != null)
                    {
                        var lines = stack.Split('\n');
                        int take = Math.Min(lines.Length, 40);
                        for (int i = 0; i < take; i++) sb.Append("    ").AppendLine(lines[i].TrimEnd());
                    }
                }
                catch (Exception sex) { sb.AppendLine("    <调用栈无法解析: " + sex.GetType().Name + ">"); }
            }
            return sb.ToString();
        }

        private static void WriteCrashLog(string detail)
        {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "可玩映射");
            System.IO.Directory.CreateDirectory(dir);
            // The file is appended to across runs, with each entry headed by a local timestamp; IO
            // errors propagate to the callers.
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "crash.log"),
                System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n" + detail + "\n");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // 退出兜底：2 秒后强制结束进程，避免任何非托管循环把干净退出拖住。
            // 放在最前，保证后续任何一步卡住都能触发。
            try
            {
                // Started first, so that if any teardown step below hangs, the process still ends
                // with exit code 0.
                _ = new System.Threading.Timer(_ =>
                {
                    try { Environment.Exit(0); } catch { }
                }, null, 2000, System.Threading.Timeout.Infinite);
            }
            catch { }

            // 保险：退出时关闭运行期置顶遮罩、停掉引擎
            try { Views.RunShield.ClearOwnerClickThrough(); } catch { }
            try { Views.RunShield.Hide(); } catch { }
            try { Services.EngineService.Instance.Shutdown(); } catch { }
            try { Services.EngineBlob.CleanupAll(); } catch { }
            // The lock is released only after engine and file cleanup, so a new launch cannot pass
            // the single-instance check while this process is still tearing down.
            try { _instanceMutex?.ReleaseMutex(); } catch { }
            try { _instanceMutex?.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
